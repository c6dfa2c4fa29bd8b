/*
 * Requests the data entries of a session, and Execute passes the command to its handler. The two
 * constructors differ only in whether an invocation id is handed to CommandBase.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class FetchDataEntriesCommand : CommandBase
  {
    #region Nested Types

    public delegate void FetchDataEntriesCommandHandler(FetchDataEntriesCommand command);

    #endregion

    /// <summary>
    /// Calls CommandBase's parameterless constructor instead of passing an invocation id.
    /// </summary>
    public FetchDataEntriesCommand(Guid sessionId,
                                   FetchDataEntriesCommandHandler handler)
    {
      this.SessionId = sessionId;
      this.Handler = handler;
    }

    public FetchDataEntriesCommand(Guid sessionId,
                                   Guid invocationId,
                                   FetchDataEntriesCommandHandler handler)
      : base(invocationId)
    {
      this.SessionId = sessionId;
      this.Handler = handler;
    }

    public Guid SessionId { get; }

    [JsonIgnore]
    public FetchDataEntriesCommandHandler Handler { get; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
