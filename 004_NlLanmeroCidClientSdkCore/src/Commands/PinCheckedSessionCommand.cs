/*
 * Requests a PIN check for a session, carrying the PIN as a SecureString, and hands itself to the
 * handler on Execute.
 */
using System;
using System.Security;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class PinCheckedSessionCommand : CommandBase
  {
    #region Nested Types

    public delegate void PinCheckedSessionDelegate(PinCheckedSessionCommand command);

    #endregion

    public PinCheckedSessionCommand(Guid sessionId,
                                    SecureString pin,
                                    PinCheckedSessionDelegate handler)
    {
      this.Pin = pin;
      this.SessionId = sessionId;
      this.Handler = handler;
    }

    [JsonIgnore]
    public PinCheckedSessionDelegate Handler { get; set; }

    public Guid SessionId { get; set; }

    /// <summary>
    /// Excluded from JSON, so serializing the command does not write the PIN through this property.
    /// The SecureString is stored by reference.
    /// </summary>
    [JsonIgnore]
    public SecureString Pin { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
