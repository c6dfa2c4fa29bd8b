/*
 * Requests one data entry of a session by its entry id, then hands itself to its handler on
 * Execute. Both constructors set the same session, entry and handler values. The second also
 * passes an invocation id to CommandBase, while the first uses the base type's parameterless
 * constructor.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class FetchDataEntryCommand : CommandBase
  {
    #region Nested Types

    public delegate void FetchDataEntryCommandHandler(FetchDataEntryCommand command);

    #endregion

    public FetchDataEntryCommand(Guid sessionId,
                                 Guid dataEntryId,
                                 FetchDataEntryCommandHandler handler)
    {
      this.SessionId = sessionId;
      this.DataEntryId = dataEntryId;
      this.Handler = handler;
    }

    public FetchDataEntryCommand(Guid sessionId,
                                 Guid invocationId,
                                 Guid dataEntryId,
                                 FetchDataEntryCommandHandler handler)
      : base(invocationId)
    {
      this.SessionId = sessionId;
      this.DataEntryId = dataEntryId;
      this.Handler = handler;
    }

    public Guid SessionId { get; }

    /// <summary>
    /// Serialized with SessionId. Only Handler is excluded from JSON.
    /// </summary>
    public Guid DataEntryId { get; }

    [JsonIgnore]
    public FetchDataEntryCommandHandler Handler { get; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
