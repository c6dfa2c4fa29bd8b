/*
 * Copies a SecureString into unmanaged UTF-16 memory and reads that back as a managed string. A
 * null input throws ArgumentNullException.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Csp
{
    /// <summary>
    /// The counterpart of StringExtenstions.ConvertToSecureString, for the CSP binding.
    /// </summary>
    internal static class SecureStringExtensions
    {
        public static string ConvertToUnsecureString(this SecureString value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            var pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
                // The returned string is ordinary managed memory and is not wiped.
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                // Runs whether or not the read succeeds, zeroing the unmanaged copy before freeing
                // it.
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
