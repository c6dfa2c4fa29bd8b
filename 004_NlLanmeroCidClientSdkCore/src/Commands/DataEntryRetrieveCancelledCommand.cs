/*
 * Describes a cancelled retrieval of one data entry, giving its session, its entry id and a
 * reason, and Execute passes the command to its handler. The constructor uses CommandBase's
 * parameterless constructor, so no invocation id is supplied here.
 */
using System;
using Newtonsoft.Json;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class DataEntryRetrieveCancelledCommand : CommandBase
  {
    #region Nested Types

    public delegate void DataEntryRetrieveCancelledCommandHandler(DataEntryRetrieveCancelledCommand command);

    #endregion

    public DataEntryRetrieveCancelledCommand(Guid sessionId,
                                             Guid dataEntryId,
                                             DataEntryRetrieveCancelledReason reason,
                                             DataEntryRetrieveCancelledCommandHandler handler)
    {
      this.SessionId = sessionId;
      this.DataEntryId = dataEntryId;
      this.Reason = reason;
      this.Handler = handler;
    }

    public Guid SessionId { get; }

    public Guid DataEntryId { get; }

    /// <summary>
    /// A public field that Newtonsoft.Json serializes and that stays writable after construction.
    /// </summary>
    public DataEntryRetrieveCancelledReason Reason;

    /// <summary>
    /// The constructor does not set this, so it holds null unless a caller assigns it before use.
    /// </summary>
    public DataEntry Entry;

    [JsonIgnore]
    public DataEntryRetrieveCancelledCommandHandler Handler { get; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
