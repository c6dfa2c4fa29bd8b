/*
 * A sealed event command signalling a closed session. It carries the session id, a
 * SessionClosedReason and an invocation id handed to CommandBase, and Execute delivers it to the
 * handler.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class SessionClosedEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void SessionClosedEventDelegate(SessionClosedEventCommand command);

    #endregion

    public SessionClosedEventCommand(Guid sessionId,
      Guid invocationId,
      SessionClosedReason reason,
      SessionClosedEventDelegate handler)
      : base(invocationId)
    {
      this.SessionId = sessionId;
      this.Reason = reason;
      this.Handler = handler;
    }

    public Guid SessionId { get; }

    /// <summary>
    /// Set only by the constructor and serialized.
    /// </summary>
    public SessionClosedReason Reason { get; }

    [JsonIgnore]
    public SessionClosedEventDelegate Handler { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
