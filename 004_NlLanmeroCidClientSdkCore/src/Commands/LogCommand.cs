/*
 * Wraps a LogEntry with a UTC timestamp and hands both to the log handler on Execute.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class LogCommand : CommandBase
  {
    #region Nested Types

    public delegate void LogDelegate(LogCommand command);

    #endregion

    public LogCommand(LogEntry entry, LogDelegate handler)
    {
      this.Handler = handler;
      this.Entry = entry;
      // Stamped at construction, not at Execute. A command executed 2 s after it was built still
      // reports its build time.
      this.Instant = DateTime.UtcNow;
    }

    public DateTime Instant { get; set; }

    [JsonIgnore]
    public LogDelegate Handler { get; set; }

    public LogEntry Entry { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
