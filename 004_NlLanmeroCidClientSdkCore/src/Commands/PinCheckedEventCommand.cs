/*
 * An event command reporting the result of a PIN check for a session as a boolean, with an
 * invocation id sent to CommandBase. Execute passes it to the handler.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class PinCheckedEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void PinCheckedEventDelegate(PinCheckedEventCommand command);

    #endregion

    public PinCheckedEventCommand(Guid sessionId,
                                  Guid invocationId,
                                  bool verified,
                                  PinCheckedEventDelegate handler) : base(invocationId)
    {
      this.SessionId = sessionId;
      this.Verified = verified;
      this.Handler = handler;
    }

    public override void Execute()
    {
      this.Handler(this);
    }

    [JsonIgnore]
    public PinCheckedEventDelegate Handler { get; set; }

    public Guid SessionId { get; }

    /// <summary>
    /// Read-only after construction. It is serialized along with SessionId, while the handler is
    /// not.
    /// </summary>
    public bool Verified { get; }
  }
}
