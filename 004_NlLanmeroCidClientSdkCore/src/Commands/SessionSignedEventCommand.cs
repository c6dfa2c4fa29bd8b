/*
 * An event command for a signed session, carrying the session id, a nonce, the server date and
 * time, and an invocation id for CommandBase. Execute hands it to the handler.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class SessionSignedEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void SessionSignedEventDelegate(SessionSignedEventCommand command);

    #endregion

    public SessionSignedEventCommand(Guid sessionId,
      Guid invocationId,
      String nonce,
      DateTime serverDateTime,
      SessionSignedEventDelegate handler)
      : base(invocationId)
    {
      this.SessionId = sessionId;
      this.Handler = handler;
      this.Nonce = nonce;
      this.ServerDateTime = serverDateTime;
    }

    public Guid SessionId { get; }

    public String Nonce { get; }

    [JsonIgnore]
    public SessionSignedEventDelegate Handler { get; set; }

    /// <summary>
    /// Settable after construction, while SessionId and Nonce are fixed.
    /// </summary>
    public DateTime ServerDateTime { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
