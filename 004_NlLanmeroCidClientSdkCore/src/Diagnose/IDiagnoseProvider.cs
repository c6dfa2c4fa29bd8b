/*
 * Contract that fills a string-keyed dictionary with diagnostic values and accepts service proxies
 * through Add.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Diagnose
{
    using System.Collections.Generic;
    using Types;

    internal interface IDiagnoseProvider
    {
        void ProvideDiagnose(Dictionary<string, object> dictionary);

        void Add(IServiceProxy serviceProxy);
    }
}
