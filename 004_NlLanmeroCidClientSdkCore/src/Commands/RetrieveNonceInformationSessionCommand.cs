/*
 * A sealed command carrying a nonce string, a SecureElement and an environment code string, all
 * serialized, plus a handler that Execute invokes with the command. It uses CommandBase's
 * parameterless constructor, so no invocation id is passed.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal sealed class RetrieveNonceInformationSessionCommand : CommandBase
  {
    #region Nested Types

    public delegate void RetrieveNonceInformationDelegate(RetrieveNonceInformationSessionCommand command);

    #endregion

    public RetrieveNonceInformationSessionCommand(String nonce, SecureElement secureElement, String environmentCode, RetrieveNonceInformationDelegate handler)
    {
      this.Nonce = nonce;
      this.SecureElement = secureElement;
      this.EnvironmentCode = environmentCode;
      this.Handler = handler;
    }

    [JsonIgnore]
    public RetrieveNonceInformationDelegate Handler { get; set; }

    public String Nonce { get; set; }

    /// <summary>
    /// Stored as given. Nothing here checks it for null.
    /// </summary>
    public SecureElement SecureElement { get; set; }

    public String EnvironmentCode { get; set; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
