using System.Globalization;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Extensions
{
    internal static class X509Certificate2Extensions
    {
        /// <summary>
        /// The serial number as an unsigned decimal, as X509IssuerSerial writes it.
        /// </summary>
        public static string SerialNumberAsDecimal(this X509Certificate2 certificate)
        {
            return BigInteger.Parse("0" + certificate.SerialNumber, NumberStyles.HexNumber).ToString(CultureInfo.InvariantCulture);
        }
    }
}
