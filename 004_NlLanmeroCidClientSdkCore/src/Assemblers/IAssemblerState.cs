/*
 * Marker for per-request data an assembler carries from hashing to assembly.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers
{
    internal interface IAssemblerState
    {
    }
}
