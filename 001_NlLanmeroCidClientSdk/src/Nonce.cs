/*
 * Wraps a nonce string so that it can travel in session events.
 */
namespace Nl.Lanmero.Cid.Client.Sdk
{
    public class Nonce
    {
        public Nonce(string value)
        {
            Value = value;
        }

        public string Value { get; set; }
    }
}
