/*
 * Holds one fetched DataEntry for a session plus an invocation id forwarded to CommandBase, and on
 * Execute calls the handler with itself. The handler is left out of JSON, while SessionId and
 * Entry are serialized.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class DataEntryFetchedCommand : CommandBase
  {
    #region Nested Types

    public delegate void DataEntryFetchedCommandHandler(DataEntryFetchedCommand command);

    #endregion

    public DataEntryFetchedCommand(Guid sessionId,
                                   Guid invocationId,
                                   DataEntry entry,
                                   DataEntryFetchedCommandHandler handler)
      : base(invocationId)
    {
      this.SessionId = sessionId;
      this.Entry = entry;
      this.Handler = handler;
    }

    [JsonIgnore]
    public DataEntryFetchedCommandHandler Handler { get; }

    public Guid SessionId { get; }

    public DataEntry Entry { get; }

    public override void Execute()
    {
      // The handler must be non-null, or this throws NullReferenceException.
      this.Handler(this);
    }
  }
}
