/*
 * Factory that builds an IServiceProxy for the environment named by a code string.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal interface IWebServiceProxyFactory
    {
        IServiceProxy Construct(string environmentCode);
    }
}
