/*
 * Reports that a data entry was signed within a transaction of a session. It bundles the session,
 * transaction and entry ids with the resulting SignedDataBag and an invocation id passed to
 * CommandBase, and Execute delivers the command to its handler.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class DataEntrySignedCommand : CommandBase
  {
    #region Nested Types

    public delegate void DataEntrySignedCommandHandler(DataEntrySignedCommand command);

    #endregion

    public DataEntrySignedCommand(Guid sessionId,
                                  Guid invocationId,
                                  Guid transactionId,
                                  Guid dataEntryId,
                                  Types.SignedDataBag signedDataBag,
                                  DataEntrySignedCommandHandler handler)
      : base(invocationId)
    {
      this.SessionId = sessionId;
      this.TransactionId = transactionId;
      this.DataEntryId = dataEntryId;
      this.Handler = handler;
      // Assigned after the handler, but the order has no effect because the constructor only
      // stores values.
      this.SignedBag = signedDataBag;
    }

    [JsonIgnore]
    public DataEntrySignedCommandHandler Handler { get; }

    public Guid SessionId { get; }

    public Guid TransactionId { get; }

    public Guid DataEntryId { get; }

    /// <summary>
    /// Serialized under the name SignedBag, not under the constructor's parameter name.
    /// </summary>
    public Types.SignedDataBag SignedBag { get; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
