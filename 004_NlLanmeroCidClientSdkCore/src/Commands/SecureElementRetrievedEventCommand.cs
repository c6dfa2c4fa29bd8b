/*
 * An event command carrying a retrieved SecureElement for a session, with an invocation id sent to
 * CommandBase. Execute calls the handler with the command.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class SecureElementRetrievedEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void SecureElementRetrievedEventDelegate(SecureElementRetrievedEventCommand command);

    #endregion

    public SecureElementRetrievedEventCommand(Guid sessionId,
                                              Guid invocationId,
                                              SecureElement secureElement,
                                              SecureElementRetrievedEventDelegate handler)
      : base(invocationId)
    {
      this.SessionId = sessionId;
      this.SecureElement = secureElement;
      this.Handler = handler;
    }

    public Guid SessionId { get; }

    public SecureElement SecureElement { get; }

    /// <summary>
    /// This handler has no setter, so it is fixed once the constructor has run. It must be non-null
    /// for Execute to succeed.
    /// </summary>
    [JsonIgnore]
    public SecureElementRetrievedEventDelegate Handler { get; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
