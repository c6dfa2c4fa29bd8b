/*
 * Internal settings record that names an environment by code, with its protocol and URL.
 */
namespace Nl.Lanmero.Cid.Client.Sdk
{
    internal class Environment
    {
        public string Code { get; set; }

        public Protocol Protocol { get; set; }

        public string Url { get; set; }
    }
}
