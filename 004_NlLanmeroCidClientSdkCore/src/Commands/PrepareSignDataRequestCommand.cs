/*
 * Prepares a sign data request for a transaction, identified either by a session id or by a user
 * name. It carries the SignDataRequestBag and hands the command to its handler on Execute. The two
 * constructors fill the same properties but take a different identity from the caller.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

  internal class PrepareSignDataRequestCommand : CommandBase
  {
    #region Nested Types

    public delegate void PrepareSignDataRequestDelegate(PrepareSignDataRequestCommand command);

    #endregion

    public PrepareSignDataRequestCommand(Guid sessionId, Guid transactionId, SignDataRequestBag signDataRequestBag, PrepareSignDataRequestDelegate handler)
    {
      this.SessionId = sessionId;
      // The session-based constructor sets UserName to an empty string rather than leaving it
      // null.
      this.UserName = String.Empty;
      this.SignDataRequestBag = signDataRequestBag;
      this.TransactionId = transactionId;
      this.Handler = handler;
    }

    public PrepareSignDataRequestCommand(String userName, Guid transactionId, SignDataRequestBag signDataRequestBag, PrepareSignDataRequestDelegate handler)
    {
      this.UserName = userName;
      // The user-based constructor sets SessionId to Guid.Empty explicitly. The userName argument
      // itself is stored as given, even if it is null.
      this.SessionId = Guid.Empty;
      this.SignDataRequestBag = signDataRequestBag;
      this.TransactionId = transactionId;
      this.Handler = handler;
    }

    public String UserName { get; set; }

    public Guid SessionId { get; set; }

    public Guid TransactionId { get; set; }

    public SignDataRequestBag SignDataRequestBag { get; set; }

    [JsonIgnore]
    public PrepareSignDataRequestDelegate Handler { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
