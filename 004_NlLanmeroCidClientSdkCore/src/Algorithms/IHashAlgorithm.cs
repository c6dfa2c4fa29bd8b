/*
 * Contract for a keyed hash that digests either a byte array or a stream.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms
{
    using System.IO;

    internal interface IHashAlgorithm
    {
        string Key { get; }

        byte[] Hash(byte[] data);
        byte[] Hash(Stream data);
    }
}
