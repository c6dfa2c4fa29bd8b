/*
 * A sealed command with no data of its own. It holds only a handler, excluded from JSON, that
 * Execute calls with the command.
 */
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class RetrieveDiagnoseInformationCommand : CommandBase
  {
    #region Nested Types

    public delegate void RetrieveDiagnoseInformationDelegate(RetrieveDiagnoseInformationCommand command);

    #endregion

    public RetrieveDiagnoseInformationCommand(RetrieveDiagnoseInformationDelegate handler)
    {
      this.Handler = handler;
    }

    [JsonIgnore]
    public RetrieveDiagnoseInformationDelegate Handler { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
