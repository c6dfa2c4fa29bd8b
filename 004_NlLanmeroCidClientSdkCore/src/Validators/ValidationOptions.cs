/*
 * Carries the revocation mechanism DefaultCertificateValidator picks for one chain build.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Validators
{
    internal class ValidationOptions
    {
        internal RevocationCheckMechanism RevocationCheckMechanism { get; set; }
    }
}
