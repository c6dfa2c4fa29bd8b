/*
 * A sealed event command that holds an invocation id for CommandBase and a handler, and on Execute
 * passes itself to that handler.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class SecureElementReadyEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void SecureElementReadyEventDelegate(SecureElementReadyEventCommand command);

    #endregion

    public SecureElementReadyEventCommand(Guid invocationId, SecureElementReadyEventDelegate handler) : base(invocationId)
    {
      this.Handler = handler;
    }

    /// <summary>
    /// Excluded from JSON and replaceable after construction. It must be non-null when Execute
    /// runs.
    /// </summary>
    [JsonIgnore]
    public SecureElementReadyEventDelegate Handler { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
