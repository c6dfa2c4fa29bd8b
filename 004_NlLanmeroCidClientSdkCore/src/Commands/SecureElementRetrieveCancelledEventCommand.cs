/*
 * An event command reporting that retrieval of a secure element was cancelled. It carries the
 * session id, a reason and an invocation id passed to CommandBase, and Execute forwards it to the
 * handler.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class SecureElementRetrieveCancelledEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void SecureElementRetrieveCancelledEventDelegate(SecureElementRetrieveCancelledEventCommand command);

    #endregion

    public SecureElementRetrieveCancelledEventCommand(Guid sessionId,
      Guid invocationId,
      SecureElementRetrieveCancelledReason reason,
      SecureElementRetrieveCancelledEventDelegate handler)
      : base(invocationId)
    {
      this.SessionId = sessionId;
      this.Reason = reason;
      this.Handler = handler;
    }

    public Guid SessionId { get; }

    /// <summary>
    /// Read-only and serialized together with SessionId, while the settable handler is not.
    /// </summary>
    public SecureElementRetrieveCancelledReason Reason { get; }

    [JsonIgnore]
    public SecureElementRetrieveCancelledEventDelegate Handler { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
