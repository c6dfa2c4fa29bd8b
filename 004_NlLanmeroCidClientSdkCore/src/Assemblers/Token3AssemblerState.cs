/*
 * Holds one request's partly signed token from hashing until its signed value is inserted.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers
{
    internal class Token3AssemblerState
        : IAssemblerState
    {
        public Token3AssemblerState() { }

        internal string SemiFinishedSignedToken { get; set; }
    }
}
