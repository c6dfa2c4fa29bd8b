/*
 * A sealed command that carries one id and a handler. It uses CommandBase's parameterless
 * constructor and, on Execute, passes itself to the handler.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class DataEntrySubmittedCommand : CommandBase
  {
    #region Nested Types

    public delegate void RetrieveDelegate(DataEntrySubmittedCommand command);

    #endregion

    public DataEntrySubmittedCommand(Guid id,
      RetrieveDelegate handler)
    {
      this.Id = id;
      this.Handler = handler;
    }

    /// <summary>
    /// Settable, so the id can change between construction and Execute.
    /// </summary>
    public Guid Id { get; set; }

    [JsonIgnore]
    public RetrieveDelegate Handler { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
