/*
 * A single string key/value pair held in a ClientCertificateBag's metadata list, stored exactly as
 * given.
 */
namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session
{
    internal class ClientCertificateMetadataItem
    {
        public ClientCertificateMetadataItem(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; internal set; }

        public string Value { get; internal set; }
    }
}
