/*
 * Opens a session without an attached credential. It carries a session id and a string Ura value,
 * and Execute calls the handler with the command.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class OpenDetachedSessionCommand : CommandBase
  {
    #region Nested Types

    public delegate void OpenDetachedSessionDelegate(OpenDetachedSessionCommand command);

    #endregion

    [JsonIgnore]
    public OpenDetachedSessionDelegate Handler { get; set; }

    /// <summary>
    /// The handler parameter sits between the session id and Ura, unlike the property order.
    /// </summary>
    public OpenDetachedSessionCommand(Guid sessionId,
      OpenDetachedSessionDelegate handler,
      string ura)
    {
      this.Handler = handler;
      this.SessionId = sessionId;
      this.Ura = ura;
    }

    public Guid SessionId { get; set; }

    public string Ura { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
