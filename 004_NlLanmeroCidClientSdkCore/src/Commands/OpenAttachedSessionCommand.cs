/*
 * Opens a session bound to an attached credential, which is either a PIN as a SecureString or an
 * X509Certificate2, and hands itself to its handler on Execute. Each constructor sets only one of
 * Pin and Certificate, so the other stays null. Both are excluded from JSON, along with the
 * handler.
 */
using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class OpenAttachedSessionCommand : CommandBase
  {
    #region Nested Types

    public delegate void OpenAttachedSessionDelegate(OpenAttachedSessionCommand command);

    #endregion

    /// <summary>
    /// The PIN form leaves Certificate null.
    /// </summary>
    public OpenAttachedSessionCommand(Guid sessionId,
      SecureString pin,
      OpenAttachedSessionDelegate handler)
    {
      this.Pin = pin;
      this.SessionId = sessionId;
      this.Handler = handler;
    }

    /// <summary>
    /// The certificate form leaves Pin null.
    /// </summary>
    public OpenAttachedSessionCommand(Guid sessionId,
      X509Certificate2 certificate,
      OpenAttachedSessionDelegate handler)
    {
      this.SessionId = sessionId;
      this.Certificate = certificate;
      this.Handler = handler;
    }

    [JsonIgnore]
    public OpenAttachedSessionDelegate Handler { get; set; }

    public Guid SessionId { get; set; }

    [JsonIgnore]
    public SecureString Pin { get; set; }

    [JsonIgnore]
    public X509Certificate2 Certificate { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
