/*
 * Factory that builds an IServiceProxy from no arguments, unlike the environment-keyed web
 * factory.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal interface IServiceProxyFactory
    {
        IServiceProxy Construct();
    }
}
