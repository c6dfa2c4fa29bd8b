/*
 * Carries a retrieved data entry for a session, with its id, a SignedDataBag and a string
 * attribute map, plus an invocation id given to CommandBase. Execute hands the command to the
 * handler, which is the only member here left out of JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class DataEntryRetrievedCommand : CommandBase
  {
    #region Nested Types

    public delegate void DataEntryRetrievedCommandHandler(DataEntryRetrievedCommand command);

    #endregion

    public DataEntryRetrievedCommand(Guid sessionId,
                                     Guid invocatioId,
                                     Guid dataEntryId,
                                     Types.SignedDataBag signedDataBag,
                                     Dictionary<string, string> attributes,
                                     DataEntryRetrievedCommandHandler handler)
      : base(invocatioId)
    {
      this.SessionId = sessionId;
      this.DataEntryId = dataEntryId;
      // The parameter is named signedDataBag but is exposed as DataBag, so serialized output uses
      // DataBag.
      this.DataBag = signedDataBag;
      // Stored by reference, so later edits to the caller's dictionary show through.
      this.Attributes = attributes;
      this.Handler = handler;
    }

    public Guid SessionId { get; }

    public Guid DataEntryId { get; }

    public Types.SignedDataBag DataBag { get; }

    public Dictionary<string, string> Attributes { get; }

    [JsonIgnore]
    public DataEntryRetrievedCommandHandler Handler { get; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
