/*
 * A sealed event command saying that opening a session was cancelled. It carries the session id, a
 * reason and an invocation id given to CommandBase, and Execute forwards it to its handler.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class SessionOpenCancelledEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void SessionOpenCancelledEventDelegate(SessionOpenCancelledEventCommand command);

    #endregion

    public SessionOpenCancelledEventCommand(Guid sessionId,
      Guid invocationId,
      SessionOpenCancelledReason reason,
      SessionOpenCancelledEventDelegate handler)
      : base(invocationId)
    {
      this.SessionId = sessionId;
      this.Reason = reason;
      this.Handler = handler;
    }

    public Guid SessionId { get; }

    public SessionOpenCancelledReason Reason { get; }

    /// <summary>
    /// Excluded from JSON. SessionId and Reason are the only values declared here that get
    /// serialized.
    /// </summary>
    [JsonIgnore]
    public SessionOpenCancelledEventDelegate Handler { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
