/*
 * The flag values 2 and 4 can be combined, giving 6 when both usages are set.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    [Flags]
    internal enum KeyUsage
    {
        ClientAuthentication = 0x0002,
        NonRepudiation = 0x0004,
    }
}
