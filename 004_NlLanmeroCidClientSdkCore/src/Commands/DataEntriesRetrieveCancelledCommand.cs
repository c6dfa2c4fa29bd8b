/*
 * Carries a session id and a cancel reason for a retrieval of data entries, and on Execute hands
 * itself to the delegate given at construction. Newtonsoft.Json serializes the id and the reason
 * but skips the handler.
 */
using System;
using Newtonsoft.Json;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class DataEntriesRetrieveCancelledCommand : CommandBase
  {
    #region Nested Types

    public delegate void DataEntriesRetrieveCancelledCommandHandler(DataEntriesRetrieveCancelledCommand command);

    #endregion

    public DataEntriesRetrieveCancelledCommand(Guid sessionId,
                                               DataEntriesRetrieveCancelledReason reason,
                                               DataEntriesRetrieveCancelledCommandHandler handler)
    {
      this.SessionId = sessionId;
      this.Reason = reason;
      this.Handler = handler;
    }

    public Guid SessionId { get; }

    /// <summary>
    /// This is a public field, not a property. Newtonsoft.Json still serializes it by default, and
    /// any code holding the command can reassign it after construction.
    /// </summary>
    public DataEntriesRetrieveCancelledReason Reason;

    [JsonIgnore]
    public DataEntriesRetrieveCancelledCommandHandler Handler { get; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
