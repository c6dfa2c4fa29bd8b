/*
 * Checks a signature over a hash against a raw certificate, and can be switched off through
 * Enabled.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Validators
{
    internal interface ISignatureValidator
    {
        bool Enabled { get; }

        bool IsValid(byte[] hash, byte[] rawCertificate, byte[] signarure);
    }
}
