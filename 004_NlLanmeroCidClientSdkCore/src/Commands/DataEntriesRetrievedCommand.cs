/*
 * Wraps the result of retrieving data entries for a session, a map from entry id to a timestamp,
 * with an invocation id passed to CommandBase. Execute forwards the command to its handler.
 */
using System;
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class DataEntriesRetrievedCommand : CommandBase
  {
    #region Nested Types

    public delegate void DataEntriesRetrievedCommandHandler(DataEntriesRetrievedCommand command);

    #endregion

    public DataEntriesRetrievedCommand(Guid sessionId,
                                       Guid invocatioId,
                                       Dictionary<Guid, DateTime> dataEntries,
                                       DataEntriesRetrievedCommandHandler handler)
      : base(invocatioId)
    {
      this.SessionId = sessionId;
      this.DataEntries = dataEntries;
      this.Handler = handler;
    }

    public Guid SessionId { get; }

    /// <summary>
    /// The dictionary reference is stored as given, so changes the caller makes to it after
    /// construction show through this property.
    /// </summary>
    public Dictionary<Guid, DateTime> DataEntries { get; }

    [JsonIgnore]
    public DataEntriesRetrievedCommandHandler Handler { get; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
