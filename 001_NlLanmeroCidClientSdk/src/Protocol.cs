/*
 * An internal choice between the SIGNAL and REST protocols, numbered from one and not visible
 * outside the assembly.
 */
namespace Nl.Lanmero.Cid.Client.Sdk
{
    internal enum Protocol
    {
        SIGNAL = 1,
        REST = 2
    }
}
