/*
 * Starts signing a transaction with a SignDataRequestBag, for a signer identified either by
 * session id or by user name, and hands the command to its handler on Execute. Each constructor
 * fills the identity it receives and resets the other one, so the two forms set the same
 * properties.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

  internal sealed class SignTransactionCommand : CommandBase
  {
    #region Nested Types

    public delegate void SignDelegate(SignTransactionCommand command);

    #endregion

    public SignTransactionCommand(Guid sessionId, Guid transactionId, SignDataRequestBag signDataRequestBag, SignDelegate handler)
    {
      this.SessionId = sessionId;
      // The session-based form sets SignerUserName to an empty string instead of leaving it null.
      this.SignerUserName = String.Empty;
      this.Handler = handler;
      this.SignDataRequestBag = signDataRequestBag;
      this.TransactionId = transactionId;
    }

    public SignTransactionCommand(String signerUserName, Guid transactionId, SignDataRequestBag signDataRequestBag, SignDelegate handler)
    {
      this.SignerUserName = signerUserName;
      // The user-based form sets SessionId to Guid.Empty. The signerUserName argument is stored as
      // given, even if it is null.
      this.SessionId = Guid.Empty;
      this.Handler = handler;
      this.SignDataRequestBag = signDataRequestBag;
      this.TransactionId = transactionId;
    }

    [JsonIgnore]
    public SignDelegate Handler { get; set; }

    public Guid SessionId { get; set; }

    public String SignerUserName { get; set; }

    public Guid TransactionId { get; set; }

    public SignDataRequestBag SignDataRequestBag { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
