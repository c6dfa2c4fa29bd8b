/*
 * Two string helpers: one copies a string into a read-only SecureString, the other wraps the
 * string's UTF-8 bytes in a MemoryStream.
 */
using System;
using System.IO;
using System.Security;
using System.Text;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    /// <summary>
    ///
    /// </summary>
    internal static class StringExtenstions
    {
        #region ConvertToSecureString
        /// <summary>
        ///
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public static SecureString ConvertToSecureString(this string password)
        {
            // Null is rejected, while an empty string gives an empty, read-only SecureString.
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            var chars = password.ToCharArray();
            var securePassword = new SecureString();

            for (int i = 0; i < chars.Length; i++)
            {
                securePassword.AppendChar(chars[i]);
            }

            // Once read-only, any further AppendChar or change throws.
            securePassword.MakeReadOnly();
            return securePassword;
        }
        #endregion
        #region ConvertToStream

        /// <summary>
        ///
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Stream ConvertToStream(this string value)
        {
            // Null is treated as an empty string and gives a zero-length stream. "é" gives two
            // bytes, positioned at 0.
            return new MemoryStream(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }
        #endregion
    }
}
