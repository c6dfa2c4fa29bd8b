namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised when a transaction is cancelled.
    /// </summary>
    internal delegate void TransactionCancelledEventHandler(object sender, TransactionCancelledEventArgs eventArgs);

    /// <summary>
    /// Starts at 1, so the values run from 1 to 12 and a default 0 is not a valid reason.
    /// </summary>
    internal enum TransactionCancelledReason
    {
        TimedOut = 1,
        SignerCancelled,
        SessionNotOpen,
        IncorrectData,
        IncorrectProfile,
        InvalidCertificate,
        IncorrectSignature,
        UnknownSigner,
        IncorrectRequestOptions,
        Unsupported,
        Disconnected,
        Error
    }
}
