/*
 * Ways to check revocation; Disabled is 0 and therefore the default.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Validators
{
    internal enum RevocationCheckMechanism
    {
        Disabled,
        OnlineAttached,
        OnlineDetached,
        Offline
    }
}
