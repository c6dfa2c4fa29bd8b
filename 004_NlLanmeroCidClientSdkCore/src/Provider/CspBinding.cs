using System;
using System.Runtime.InteropServices;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Csp;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Provider
{
    /// <summary>
    /// Binds a card certificate to its key container through CryptoAPI. The handle and certificate
    /// are static, so only one binding exists per process and each Acquire replaces the previous
    /// one.
    /// </summary>
    public static class CspBinding
    {
        #region CSP Constants
        /// <summary>
        /// The default RSA provider type.
        /// </summary>
        private const int ProvRsaFull = 1;

        /// <summary>
        /// The dwPropId constant for <see cref="Certificate"/> custom property.
        /// </summary>
        private const int CertSetKeyProvHandlePropId = 1;

        /// <summary>
        /// The dwPropId constant for <see cref="Certificate"/> relation property with <see cref="CspBinding.CryptKeyProvInfo"/> struct.
        /// </summary>
        private const int CertKeyProvInfoPropId = 2;

        /// <summary>
        /// Specifies the PIN used for encryption or digital signatures.
        /// </summary>
        private const uint PpSignaturePin = 0x00000021;

        /// <summary>
        /// Custom channel specifier key for CSP.
        /// </summary>
        private const uint LanmeroPpChannel = 0x87654321;

        /// <summary>
        /// Signature key pair.
        /// </summary>
        private const uint AtSignature = 2;

        /// <summary>
        /// The name of the key container on the card.
        /// </summary>
        private const string Containername = "AFULVF";
        #endregion CSP Constants

        #region PInvoke

        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContext", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CryptAcquireContext(
            ref IntPtr hProv,
            [MarshalAs(UnmanagedType.LPTStr)]string pszContainer,
            [MarshalAs(UnmanagedType.LPTStr)]string pszProvider,
            uint dwProvType,
            uint dwFlags);

        [DllImport("advapi32.dll", EntryPoint = "CryptSetProvParam", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CryptSetProvParam(
            IntPtr hProv,
            uint dwParam,
            IntPtr pbData,
            uint dwFlags);

        [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CryptReleaseContext(
            IntPtr hProv,
            uint dwFlags);

        [DllImport("CRYPT32.DLL", EntryPoint = "CertSetCertificateContextProperty", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, int dwPropId, int dwFlags, IntPtr pvData);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct CryptKeyProvInfo
        {
            //ptr to the container name  
            [MarshalAs(UnmanagedType.LPWStr)] internal string pwszContainerName;
            //ptr to the provider name  
            [MarshalAs(UnmanagedType.LPWStr)] internal string pwszProvName;
            internal uint dwProvType;
            internal uint dwFlags;
            //count of the number of parameters  
            internal uint cProvParam;
            //ptr to the array of PROV_PARAM  
            internal IntPtr rgProvParam;

            //specify for exchange key or signature key  
            internal uint dwKeySpec;
        }

        #endregion
        /// <summary>
        /// Shared by Acquire and Release; calling Acquire again overwrites the earlier handle
        /// without releasing it.
        /// </summary>
        private static IntPtr _hProv;
        private static System.Security.Cryptography.X509Certificates.X509Certificate2 _certificate;

        #region Public Methods

        /// <summary>
        /// The order matters: the context is opened, then the PIN is set, then the channel, and
        /// only then is the key provider info attached to the certificate. Any failure throws
        /// ApplicationException carrying the Win32 error code.
        /// </summary>
        internal static void  Acquire(string readerName, int channel, System.Security.SecureString pin,  byte[] certificateBytes)
        {
            _hProv = IntPtr.Zero;

            // The container path has the form \\.\reader\container; the same string must be
            // written into the key provider info below so the certificate points at this
            // container.
            if (!CryptAcquireContext(ref _hProv, $"\\\\.\\{readerName}\\{Containername}", "Enabler CSP" , ProvRsaFull, 0))
            {
                throw new ApplicationException( string.Format("Could not acquire a context: {0}",  Marshal.GetLastWin32Error()));
            }

            // Set the prov param by using a native string of the CSP pin, not a C# string
            var pinAdress = Marshal.StringToHGlobalAnsi(pin.ConvertToUnsecureString());
            // The PIN is passed as an unmanaged ANSI string, and that copy is freed straight after
            // the call.
            var result = CryptSetProvParam(_hProv, PpSignaturePin, pinAdress, 0);
            Marshal.FreeHGlobal(pinAdress);

            if (!result)
            {
                throw new ApplicationException( string.Format("Could not set pin: 0x{0}", Marshal.GetLastWin32Error()));
            }

            // Convert.ToByte throws OverflowException when channel is outside 0 to 255, and this
            // happens after the PIN has already been set.
            var channelByte = Convert.ToByte(channel);

            // Set the prov param by using native memory of the CSP channel, not a C# byte
            var pBytes = Marshal.AllocHGlobal(1);
            Marshal.WriteByte(pBytes, channelByte);
            result = CryptSetProvParam(_hProv, LanmeroPpChannel, pBytes, 0);
            Marshal.FreeHGlobal(pBytes);

            if (!result)
            {
                throw new ApplicationException( string.Format("Failed to set channel prov param: 0x{0}", Marshal.GetLastWin32Error()));
            }
         
            // Define the key properties
            var keyProv = new CryptKeyProvInfo
            {
                pwszProvName = "Enabler CSP", 
                pwszContainerName = $"\\\\.\\{readerName}\\{Containername}", 
                dwProvType = ProvRsaFull, 
                dwFlags = 1u, 
                dwKeySpec = 2, // AT_SIGNATURE
                cProvParam = 0, //remove optional provider parameters
                rgProvParam = IntPtr.Zero,
            };

            //now the card is recognised we can allocate the known cert to the key container
            _certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateBytes);
         
            // The native block only needs to live as long as the call, because the property setter
            // reads the struct during the call.
            var intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptKeyProvInfo)));
            Marshal.StructureToPtr(keyProv, intPtr, false);

            try
            {
                // Set Certificate properties
                if (!CertSetCertificateContextProperty(_certificate.Handle, CertKeyProvInfoPropId, 0, intPtr))
                {
                    throw new ApplicationException(
                        string.Format("Failed to set certificate context property: 0x{0}", Marshal.GetLastWin32Error()));
                }
            }
            finally
            {
                // Frees the strings copied for the struct fields, then the block itself.
                Marshal.DestroyStructure(intPtr, typeof(CryptKeyProvInfo));
                Marshal.FreeHGlobal(intPtr);
            }
        }

        /// <summary>
        /// Frees whatever context is held in the static handle; the certificate is kept.
        /// </summary>
        public static void Release()
        {
            CryptReleaseContext(_hProv, 0);
        }

        /// <summary>
        /// Null until the first Acquire that gets as far as loading the certificate.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate => _certificate;

        #endregion
        
    }
}
