/*
 * A sealed event command carrying nonce information retrieved for a session, with an invocation id
 * passed to CommandBase. Execute forwards it to the handler.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

  internal sealed class NonceInformationRetrievedEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void NonceInformationRetrievedEventDelegate(NonceInformationRetrievedEventCommand command);

    #endregion

    public NonceInformationRetrievedEventCommand(Guid sessionId, Guid invocationId, NonceInformation nonceInformation, NonceInformationRetrievedEventDelegate handler)
      : base(invocationId)
    {
      this.SessionId = sessionId;
      // Sets CommandBase's InvocationId from the same value already passed to the base
      // constructor.
      this.InvocationId = invocationId;
      this.NonceInformation = nonceInformation;
      this.Handler = handler;
    }

    public Guid SessionId { get; }

    public NonceInformation NonceInformation { get; }

    [JsonIgnore]
    public NonceInformationRetrievedEventDelegate Handler { get; set; }

    /// <summary>
    /// No constructor parameter sets this, so it stays null until assigned through its setter. It
    /// is serialized with the other data.
    /// </summary>
    public List<string> ApplicantChain { get; set; }

    public override void Execute()
    {
      this.Handler (this);
    }
  }
}
