/*
 * Contract for assemblers. Prepare takes a request bag and a certificate, Assemble combines signed
 * data with that bag, and RecalculateHash and ParseSignature read signed data back. Hash
 * algorithms are held by key.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers
{
    using System.Collections.Generic;
    using Algorithms;
    using Types;

    internal interface IAssembler
    {
        SignDataRequestBag Prepare(SignDataRequestBag bag, byte[] certificate);

        SignedDataBag Assemble(SignedDataBag bag, SignDataRequestBag signDataRequestBag, byte[] certificate);

        string RecalculateHash(string originalData, string signedData, string hashAlgorithmKey);

        string ParseSignature(string signedData);

        Dictionary<string, ITokenHashAlgorithm> HashAlgorithms { get; }
    }
}
