/*
 * A sealed event command that passes an invocation id to CommandBase and keeps a handler, which
 * Execute invokes with the command.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class SecureElementRemovedEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void SecureElementRemovedEventDelegate(SecureElementRemovedEventCommand command);

    #endregion

    public SecureElementRemovedEventCommand(Guid invocationId, SecureElementRemovedEventDelegate handler) : base(invocationId)
    {
      this.Handler = handler;
    }

    /// <summary>
    /// Left out of serialization. Execute throws NullReferenceException if this is null.
    /// </summary>
    [JsonIgnore]
    public SecureElementRemovedEventDelegate Handler { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
