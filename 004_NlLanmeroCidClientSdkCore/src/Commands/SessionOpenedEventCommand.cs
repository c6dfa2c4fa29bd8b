/*
 * An event command for an opened session. It carries the session's SecureElement, an invocation id
 * for CommandBase and an IServiceProxy for the handler to use, and Execute passes the command to
 * that handler.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class SessionOpenedEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void SessionOpenedEventDelegate(SessionOpenedEventCommand command);

    #endregion

    public SessionOpenedEventCommand(Guid sessionId,
      Guid invocationId,
      Types.SecureElement secureElement,
      SessionOpenedEventDelegate handler,
      IServiceProxy serviceProxy)
      : base(invocationId)
    {
      this.SessionId = sessionId;
      this.Handler = handler;
      this.SecureElement = secureElement;
      this.ServiceProxy = serviceProxy;
    }

    public Guid SessionId { get; }

    [JsonIgnore]
    public SessionOpenedEventDelegate Handler { get; set; }

    /// <summary>
    /// Excluded from JSON like the handler, so only SessionId and SecureElement from this class are
    /// serialized.
    /// </summary>
    [JsonIgnore]
    public IServiceProxy ServiceProxy { get; set; }

    public Types.SecureElement SecureElement { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
