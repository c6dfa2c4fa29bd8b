/*
 * An event command for an initialized session. It carries the session's nonce, the server date and
 * time, and an invocation id for CommandBase, and Execute passes the command to its handler.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class SessionInitializedEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void SessionInitializedEventDelegate(SessionInitializedEventCommand command);

    #endregion

    public SessionInitializedEventCommand(Guid sessionId,
      Guid invocationId,
      String nonce,
      DateTime serverDateTime,
      SessionInitializedEventDelegate handler)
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
    public SessionInitializedEventDelegate Handler { get; set; }

    /// <summary>
    /// Unlike SessionId and Nonce, this has a public setter, so it can change after construction.
    /// </summary>
    public DateTime ServerDateTime { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
