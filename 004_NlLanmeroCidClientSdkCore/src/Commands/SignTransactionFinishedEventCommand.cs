/*
 * An event command reporting a finished signing transaction. It carries session and transaction
 * ids, the resulting SignedDataBag, a list of CertificateWarning values, and an invocation id
 * handed to CommandBase. Execute passes the command to its handler, which is fixed at construction
 * and left out of JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
  internal class SignTransactionFinishedEventCommand : CommandBase
  {
    #region Nested Types

    public delegate void SignTransactionFinishedEventDelegate(SignTransactionFinishedEventCommand command);

    #endregion

    public SignTransactionFinishedEventCommand(Guid     sessionId,
                                               Guid     transactionId,
                                               Guid     invocationId,
                                               SignedDataBag signedDatabag,
                                               List<CertificateWarning> certificateWarnings,
                                               SignTransactionFinishedEventDelegate handler)
      : base(invocationId)
    {
      this.TransactionId = transactionId;
      this.SessionId = sessionId;
      this.SignedDataBag = signedDatabag;
      this.CertificateWarnings = certificateWarnings;
      this.Handler = handler;
    }

    public Guid TransactionId { get; }

    public Guid SessionId { get; }

    public SignedDataBag SignedDataBag { get; }

    /// <summary>
    /// Serialized with the other values. Callers holding the list can still add or remove warnings
    /// after construction.
    /// </summary>
    public List<CertificateWarning> CertificateWarnings { get; }

    [JsonIgnore]
    public SignTransactionFinishedEventDelegate Handler { get; }

    public override void Execute()
    {
      this.Handler(this);
    }
  }
}
