/*
 * Declares an internal class with no fields, and a constructor that does nothing.
 */
namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest
{
    class PingHelper
    {
        public PingHelper()
        {
        }
    }
}
