/*
 * An event command reporting a cancelled signing transaction. It carries session and transaction
 * ids, a TransactionCancelledReason and an invocation id passed to CommandBase, and Execute calls
 * the handler with it.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class SignTransactionCancelledEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommand command);

    #endregion

    /// <summary>
    /// The parameters come in the order session, transaction, then invocation id, and the
    /// invocation id goes to CommandBase before this body runs.
    /// </summary>
    public SignTransactionCancelledEventCommand(Guid sessionId, Guid transactionId, Guid invocationId, TransactionCancelledReason reason, SignTransactionCancelledEventDelegate handler) : base(invocationId)
    {
      this.TransactionId = transactionId;
      this.SessionId = sessionId;
      this.Reason = reason;
      this.Handler = handler;
    }

    public Guid TransactionId { get; }

    public Guid SessionId { get; }

    public TransactionCancelledReason Reason { get; }

    [JsonIgnore]
    public SignTransactionCancelledEventDelegate Handler { get; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
