/*
 * Turns a certificate into a list of warnings rather than a yes or no. Validate first builds an
 * X509 chain with no revocation check and no extra certificates. If that fails and a trusted
 * self-signed certificate from the supplied collection issued some chain element, it rebuilds with
 * those certificates added and ignores the untrusted-root status; otherwise it rebuilds normally.
 * Chain status flags are then translated through a fixed table, and validity dates are compared
 * with the current UTC time. Revocation is checked by the chain itself, from CRL files, or by a
 * separate query, depending on the configured revocation type. Intermediates for each issuer come
 * from the chain cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using PRIVIVAN.Business.AboWebSites;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Validators
{
    internal class DefaultCertificateValidator : ICertificateValidator
    {
        /// <summary>
        /// Created only for OfflineFile revocation. It is used only when the Offline mechanism was
        /// chosen, which happens for that same type alone.
        /// </summary>
        private readonly RevocationInformationStore _revocationInformationStore;
        private readonly IChainCache _chainCache;
        private readonly X509Certificate2Collection _trustedCertificates;
        /// <summary>
        /// Maps chain status flags to warnings; filled by InitializeFlagTranslations and only read
        /// afterwards.
        /// </summary>
        private Dictionary<X509ChainStatusFlags, CertificateWarning> _flagTranslations = new Dictionary<X509ChainStatusFlags, CertificateWarning>();

        /// <summary>
        /// With OfflineFile revocation, every CRL in the configured folder is loaded here, so
        /// problems reading that folder surface when the validator is built, not on the first
        /// validation.
        /// </summary>
        internal DefaultCertificateValidator(SignatureValidationOptions signatureValidationOptions, IChainCache chainCache, X509Certificate2Collection trustedCertificates)
        {
            _chainCache                 = chainCache;
            SignatureValidationOptions  = signatureValidationOptions;

            InitializeFlagTranslations();

            if (signatureValidationOptions.RevocationValidationType == RevocationValidationType.OfflineFile)
            {
                _revocationInformationStore = new RevocationInformationStore();
                _revocationInformationStore.Initialize(signatureValidationOptions.RevocationValidationDataPath);
            }

            _trustedCertificates = trustedCertificates;
        }

        public List<CertificateWarning> Validate(byte[] certificateBytes)
        {
            return Validate(ToCertificate(certificateBytes));
        }

        public List<CertificateWarning> Validate(string certificate)
        {
            return Validate(ToCertificate(certificate));
        }

        /// <summary>
        /// A null certificate gives just Invalid. Each BuildChain call disposes the chain from the
        /// previous call, so only the last build's status is translated.
        /// </summary>
        public List<CertificateWarning> Validate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                return new List<CertificateWarning> {CertificateWarning.Invalid};
            }
            
            List<CertificateWarning> certificateWarnings;

            // Eerst geen extrastore mee geven!
            // Dit kan rare resultaten opleveren
            var options = new ValidationOptions { RevocationCheckMechanism = RevocationCheckMechanism.Disabled };
            X509Chain certificateChain = null;

            // The first build's result only chooses the path below; its chain is kept so
            // ExtraStoreContainsRoot can inspect the elements it did find.
            var isValid = BuildChain(certificate, options, ref certificateChain);
            var certificateChainContainsTrustedCertificates = false;
            // Tweede lus als deze actie faalt
            if (!isValid && ExtraStoreContainsRoot(certificateChain, _trustedCertificates))
            {
                // Online maps to OnlineDetached here: the chain is built without revocation
                // checking, and the leaf is queried separately after translation. A revocation
                // type not listed leaves the mechanism at its default value.
                options = new ValidationOptions();
                switch (SignatureValidationOptions.RevocationValidationType)
                {
                    case RevocationValidationType.Disabled:
                        options.RevocationCheckMechanism = RevocationCheckMechanism.Disabled;
                        break;
                    case RevocationValidationType.OfflineFile:
                        options.RevocationCheckMechanism = RevocationCheckMechanism.Offline;
                
                        break;
                    case RevocationValidationType.Online:
                        options.RevocationCheckMechanism = RevocationCheckMechanism.OnlineDetached;
                        break;
                    default:
                
                        break;
                }
                
                BuildChain(certificate, options, ref certificateChain, _trustedCertificates);
                // Trust here rests on the supplied certificates, so UntrustedRoot is dropped when
                // translating.
                certificateChainContainsTrustedCertificates = true;
            }
            else
            {
                // Online maps to OnlineAttached here, the only case where the chain itself checks
                // revocation online.
                options = new ValidationOptions();
                switch (SignatureValidationOptions.RevocationValidationType)
                {
                    case RevocationValidationType.Disabled:
                        options.RevocationCheckMechanism = RevocationCheckMechanism.Disabled;
                        break;
                    case RevocationValidationType.OfflineFile:
                        options.RevocationCheckMechanism = RevocationCheckMechanism.Offline;

                        break;
                    case RevocationValidationType.Online:
                        options.RevocationCheckMechanism = RevocationCheckMechanism.OnlineAttached;
                        break;
                    default:

                        break;
                }

                BuildChain(certificate, options, ref certificateChain);
            }

            // Because IsApplicableStatus skips NotTimeValid, the translated list never reflects
            // validity periods; the checks below cover the leaf certificate's own dates only.
            certificateWarnings = TranslateChainStatus(certificateChain, certificateChainContainsTrustedCertificates);

            // Example: a certificate whose NotAfter lies one day in the past gets
            // AfterValidTimeSpan, and whatever the chain produced stays in place.
            if (certificate.NotAfter.ToUniversalTime() < DateTime.UtcNow)
            {
                certificateWarnings.Add(CertificateWarning.AfterValidTimeSpan);
            }

            if (certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow)
            {
                certificateWarnings.Add(CertificateWarning.BeforeValidTimeSpan);
            }

            // Disabled revocation is always flagged, so a result with no warnings never comes from
            // a validation that skipped revocation.
            if(SignatureValidationOptions.RevocationValidationType == RevocationValidationType.Disabled)
            {
                certificateWarnings.Add(CertificateWarning.RevocationNotChecked);
            }

            // Offline checks every chain element against the loaded CRLs. OnlineDetached looks up
            // the leaf's issuer in the built chain and appends whatever OcspClient.Query returns,
            // duplicates included.
            if (options.RevocationCheckMechanism == RevocationCheckMechanism.Offline)
            {
                ValidateFileBasedRevocation(certificateChain, certificateWarnings);
            }
            else if (options.RevocationCheckMechanism == RevocationCheckMechanism.OnlineDetached)
            {
                var issuerCertificate = FindIssuer(certificate, certificateChain);
                var ocspResult = OcspClient.Query(certificate, issuerCertificate);

                certificateWarnings.AddRange(ocspResult);
            }

            // The chain was created by BuildChain and belongs to this method, so it is disposed
            // before returning; the warnings list does not depend on it.
            certificateChain.Dispose();
            return certificateWarnings;
        }

        /// <summary>
        /// Builds a list without duplicates. Every applicable status adds NotTrusted once, except a
        /// skipped UntrustedRoot and the two revocation-unknown flags, and then adds its table
        /// entry if it has one. Example: Revoked gives NotTrusted and Revoked. UntrustedRoot plus
        /// RevocationStatusUnknown gives NotTrusted and RevocationNotChecked, or only
        /// RevocationNotChecked when filterUntrustedRoot is true. A flag missing from the table
        /// still yields NotTrusted.
        /// </summary>
        private List<CertificateWarning> TranslateChainStatus(X509Chain chain, bool filterUntrustedRoot)
        {
            var certificateWarnings = new List<CertificateWarning>();
            foreach (var chainStatus in chain.ChainStatus)
            {
                if (IsApplicableStatus(chainStatus.Status))
                { 
                    if (filterUntrustedRoot && chainStatus.Status == X509ChainStatusFlags.UntrustedRoot)
                    {
                        // Sla deze stap over.
                    }
                    else
                    {
                        // An unknown or offline revocation status says nothing of trust; it only
                        // gets its own translation below.
                        if (!certificateWarnings.Contains(CertificateWarning.NotTrusted)
                            && chainStatus.Status != X509ChainStatusFlags.RevocationStatusUnknown
                            && chainStatus.Status != X509ChainStatusFlags.OfflineRevocation)
                        {
                            certificateWarnings.Add(CertificateWarning.NotTrusted);
                        }
                        
                        if (_flagTranslations.ContainsKey(chainStatus.Status))
                        {
                            var translation = _flagTranslations[chainStatus.Status];
                            if (!certificateWarnings.Contains(translation))
                            {
                                certificateWarnings.Add(translation);    
                            }
                            
                        }
                    }
                }
            }

            return certificateWarnings;
        }

        /// <summary>
        /// Replaces the chain the caller holds: the old one is disposed first. The new one checks
        /// revocation online only for OnlineAttached and has a 20 second URL retrieval timeout. The
        /// extraStore argument only acts as a switch; when it is non-null, the certificates added
        /// are those of _trustedCertificates.
        /// </summary>
        private bool BuildChain(X509Certificate2 certificate, ValidationOptions options, ref X509Chain chain, X509CertificateCollection extraStore = null)
        {
            chain?.Dispose();
            chain = new X509Chain
            {
                ChainPolicy =
                {
                    RevocationMode =
                        options.RevocationCheckMechanism == RevocationCheckMechanism.OnlineAttached
                            ? X509RevocationMode.Online : X509RevocationMode.NoCheck,
                            UrlRetrievalTimeout = new TimeSpan(0, 0, 20)
                        }
            };

            // Cached certificates for the issuer name are offered as intermediates; a cache miss
            // (null) just means none are added.
            var chainEntries = _chainCache.GetChainFor(certificate.Issuer);
            if(chainEntries == null)
            {
                chainEntries = new List<X509Certificate2>();
            }
            // Controleer niet op self signed.
            // De extra root certificaten kunnen anders geweigerd worden als source.
            foreach (var chainEntry in chainEntries.Where(chainEntry=> !IsSelfSigned(chainEntry)))
            {
                chain.ChainPolicy.ExtraStore.Add(chainEntry);
            }
            
            // Als extrastore is meegegeven doe deze dan hier
            if (extraStore != null)
            {
                var enabled = _trustedCertificates.GetEnumerator();
                while (enabled.MoveNext())
                {
                    var cert = enabled.Current;
                    chain.ChainPolicy.ExtraStore.Add(cert);
                }
            }
            // Build returns false for any status problem, and the chain's status and elements stay
            // readable for the caller either way.
            return chain.Build(certificate);
        }

        /// <summary>
        /// True when some chain element's issuer name equals the subject of a store certificate
        /// whose issuer and subject strings are equal, that is, a self-signed store entry that
        /// issued part of the chain. A null or empty store gives false.
        /// </summary>
        private bool ExtraStoreContainsRoot(X509Chain chain, X509Certificate2Collection extraStore)
        {
            if (extraStore == null || extraStore.Count == 0)
            {
                return false;
            }

            var containsRoot = false;
            var enumerator   = chain.ChainElements.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var element = enumerator.Current;

                if (extraStore.Cast<X509Certificate2>().ToList().Exists(p =>
                    p.Issuer == p.Subject && element.Certificate.Issuer == p.Subject))
                {
                    containsRoot = true;
                    break;
                }
            }

            return containsRoot;
        }

        /// <summary>
        /// Returns the first chain element whose subject string equals the certificate's issuer, or
        /// null. For a self-signed root, this is the root itself.
        /// </summary>
        public X509Certificate2 FindIssuer(X509Certificate2 certificate, X509Chain chain)
        {
            var enumerator = chain.ChainElements.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var element = enumerator.Current;

                if (element.Certificate.Subject.Equals(certificate.Issuer))
                {
                    return element.Certificate;
                }
            }

            return null;
        }

        private static X509Certificate2 ToCertificate(byte[] certificateBytes)
        {
            return new X509Certificate2(certificateBytes);
        }
        
        private static X509Certificate2 ToCertificate(string rawCertificate)
        {
            return new X509Certificate2(Convert.FromBase64String(rawCertificate));
        }


        /// <summary>
        /// NoError and NotTimeValid are ignored; every other flag counts for translation.
        /// </summary>
        public bool IsApplicableStatus(X509ChainStatusFlags chainStatus)
        {
            switch (chainStatus)
            {
                case X509ChainStatusFlags.NoError:
                    return false;
                case X509ChainStatusFlags.NotTimeValid:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Compares the raw encoded names byte by byte rather than their string forms.
        /// </summary>
        private bool IsSelfSigned(X509Certificate2 certificate)
        {
            return certificate.SubjectName.RawData.SequenceEqual(certificate.IssuerName.RawData);
        }

        /// <summary>
        /// Every element is checked, root included, each against the issuer found in the same
        /// chain. An element whose issuer has no CRL loaded adds RevocationNotChecked. Each warning
        /// appears at most once in the list.
        /// </summary>
        private void ValidateFileBasedRevocation(X509Chain chain, List<CertificateWarning> certificateWarnings)
        {
            var chainElementEnumerator = chain.ChainElements.GetEnumerator();
            while (chainElementEnumerator.MoveNext())
            {
                var chainElement = chainElementEnumerator.Current;
                var warning = _revocationInformationStore.ValidateRevocation(chainElement.Certificate, FindIssuer(chainElement.Certificate, chain));
                if (warning != null && !certificateWarnings.Contains(warning.Value))
                {
                    certificateWarnings.Add(warning.Value);
                }
            }

        }

        /// <summary>
        /// Set once in the constructor; it decides both the revocation mechanism for each build and
        /// whether the CRL store exists.
        /// </summary>
        private SignatureValidationOptions SignatureValidationOptions { get; }

        private X509RevocationMode ToRevocationMode(RevocationValidationType revocationValidationType)
        {
            switch (revocationValidationType)
            {
                case RevocationValidationType.OfflineFile:
                    return X509RevocationMode.NoCheck;
                case RevocationValidationType.Disabled:
                    return X509RevocationMode.NoCheck;
                default:
                    return X509RevocationMode.Online;
            }
        }

        /// <summary>
        /// Most flags map to NotTrusted. Revoked maps to Revoked, the two revocation-unknown flags
        /// map to RevocationNotChecked, and three name-constraint flags map to Invalid.
        /// </summary>
        private void InitializeFlagTranslations()
        {
            _flagTranslations = new Dictionary<X509ChainStatusFlags, CertificateWarning>();
            
            _flagTranslations.Add(X509ChainStatusFlags.NotTimeValid, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.NotTimeNested, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.Revoked, CertificateWarning.Revoked);
            _flagTranslations.Add(X509ChainStatusFlags.NotSignatureValid, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.NotValidForUsage, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.UntrustedRoot, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.RevocationStatusUnknown, CertificateWarning.RevocationNotChecked);
            _flagTranslations.Add(X509ChainStatusFlags.Cyclic, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.InvalidExtension, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.InvalidPolicyConstraints, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.InvalidBasicConstraints, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.InvalidNameConstraints, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.HasNotSupportedNameConstraint, CertificateWarning.Invalid);
            _flagTranslations.Add(X509ChainStatusFlags.HasNotDefinedNameConstraint, CertificateWarning.Invalid);
            _flagTranslations.Add(X509ChainStatusFlags.HasNotPermittedNameConstraint, CertificateWarning.Invalid);
            _flagTranslations.Add(X509ChainStatusFlags.HasExcludedNameConstraint, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.CtlNotTimeValid, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.CtlNotSignatureValid, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.CtlNotValidForUsage, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.OfflineRevocation, CertificateWarning.RevocationNotChecked);
            _flagTranslations.Add(X509ChainStatusFlags.NoIssuanceChainPolicy, CertificateWarning.NotTrusted);
            _flagTranslations.Add(X509ChainStatusFlags.PartialChain, CertificateWarning.NotTrusted);
        }
    }
}
