/*
 * A sealed event command with only an invocation id, passed to CommandBase, and a handler. Execute
 * calls that handler with the command.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class SecureElementInsertedEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void SecureElementInsertedEventDelegate(SecureElementInsertedEventCommand command);

    #endregion

    public SecureElementInsertedEventCommand(Guid invocationId, SecureElementInsertedEventDelegate handler) : base(invocationId)
    {
      this.Handler = handler;
    }

    /// <summary>
    /// Settable, so the handler can be replaced after construction. Execute uses whichever value
    /// was set last.
    /// </summary>
    [JsonIgnore]
    public SecureElementInsertedEventDelegate Handler { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
