/*
 * Describes what to validate: the profile, hash algorithm and signed data, optionally with a
 * certificate and the hashed original data.
 */
namespace Nl.Lanmero.Cid.Client.Sdk
{
    public sealed class ValidationRequest
    {
        /// <summary>
        /// Every property stays null until it is set.
        /// </summary>
        public ValidationRequest()
        {
        }

        /// <summary>
        /// Leaves Certificate and HashedOriginalData null; only the five-argument constructor sets
        /// them.
        /// </summary>
        public ValidationRequest(
            string profileName, 
            string hashAlgorithm,
            string signedData)
        {
            ProfileName = profileName;
            HashAlgorithm = hashAlgorithm;
            SignedData = signedData;
        }

        public ValidationRequest(
            string profileName,
            string hashAlgorithm,
            string signedData,
            string certificate,
            string hashedOriginalData)
        {
            ProfileName = profileName;
            HashAlgorithm = hashAlgorithm;
            SignedData = signedData;
            Certificate = certificate;
            HashedOriginalData = hashedOriginalData;
        }

        public string ProfileName { get; set; }

        public string HashAlgorithm { get; set; }

        public string SignedData { get; set; }

        public string Certificate { get; set; }

        public string HashedOriginalData { get; set; }
    }
}
