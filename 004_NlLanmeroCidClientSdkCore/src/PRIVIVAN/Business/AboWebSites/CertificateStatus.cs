/*
 * Three certificate states, good, revoked and unknown, numbered 0 to 2.
 */
namespace PRIVIVAN.Business.AboWebSites
{
    public enum CertificateStatus
    {
        Good = 0,
        Revoked = 1,
        Unknown = 2
    }
}
