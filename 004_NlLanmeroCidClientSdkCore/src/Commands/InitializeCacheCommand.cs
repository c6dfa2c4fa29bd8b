/*
 * A sealed command that carries only an invocation id, given to CommandBase, and a handler that it
 * calls with itself on Execute. No property declared here is serialized.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class InitializeCacheCommand : CommandBase
  {
    #region Nested Types

    public delegate void InitializeCacheDelegate(InitializeCacheCommand command);

    #endregion

    public InitializeCacheCommand(Guid invocationId, InitializeCacheDelegate handler)
      : base(invocationId)
    {
      this.Handler = handler;
    }

    [JsonIgnore]
    public InitializeCacheDelegate Handler { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
