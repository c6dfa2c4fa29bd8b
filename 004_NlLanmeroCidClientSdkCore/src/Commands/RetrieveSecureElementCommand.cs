/*
 * Requests a secure element, optionally for a given session, and passes itself to its handler on
 * Execute.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class RetrieveSecureElementCommand : CommandBase
  {
    #region Nested Types

    public delegate void RetrieveSecureElementDelegate(RetrieveSecureElementCommand command);

    #endregion

    public RetrieveSecureElementCommand(RetrieveSecureElementDelegate handler)
    {
      // Without a session argument, SessionId is set to Guid.Empty, the same value an unset Guid
      // holds.
      this.SessionId = Guid.Empty;
      this.Handler = handler;
    }

    public RetrieveSecureElementCommand(Guid sessionId, RetrieveSecureElementDelegate handler)
    {
      this.SessionId = sessionId;
      this.Handler = handler;
    }

    [JsonIgnore]
    public RetrieveSecureElementDelegate Handler { get; set; }

    /// <summary>
    /// The public setter lets a caller supply the session after using the constructor that takes no
    /// session.
    /// </summary>
    public Guid SessionId { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
