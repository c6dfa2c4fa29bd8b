/*
 * Holds the partly signed token text kept between hashing and assembly for one request.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers
{
    internal class Token2AssemblerState
        : IAssemblerState
    {
        public Token2AssemblerState() { }

        internal string SemiFinishedSignedToken { get; set; }
    }
}
