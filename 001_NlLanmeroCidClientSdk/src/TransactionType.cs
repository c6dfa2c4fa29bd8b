/*
 * Enum naming two transaction kinds, internal and external.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public enum TransactionType
    {
        /// <summary>
        /// Implicit value 0; External follows as 1.
        /// </summary>
        Internal,
        External,
    }
}
