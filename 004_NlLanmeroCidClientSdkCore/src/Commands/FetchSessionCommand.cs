/*
 * Asks for a session in the context of a signing transaction. It carries session and transaction
 * ids and a SignDataRequestBag, and Execute hands the command to its handler.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

  internal class FetchSessionCommand : CommandBase
  {
    #region Nested Types

    public delegate void FetchSessionDelegate(FetchSessionCommand command);

    #endregion

    public FetchSessionCommand(Guid sessionId, Guid transactionId, SignDataRequestBag signDataRequestBag, FetchSessionDelegate handler)
    {
      this.SessionId = sessionId;
      // UserName has no constructor parameter, so it starts as an empty string rather than null
      // and can be set afterwards through its public setter.
      this.UserName = String.Empty;
      this.SignDataRequestBag = signDataRequestBag;
      this.TransactionId = transactionId;
      this.Handler = handler;
    }

    public String UserName { get; set; }

    public Guid SessionId { get; set; }

    public Guid TransactionId { get; set; }

    public SignDataRequestBag SignDataRequestBag { get; set; }

    [JsonIgnore]
    public FetchSessionDelegate Handler { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
