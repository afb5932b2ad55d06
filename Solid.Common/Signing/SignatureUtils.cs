/*
 * Helpers for CMS (PKCS#7) signatures built with BouncyCastle: mapping algorithm OIDs to names,
 * building signed, product-specific and counter-signature attributes, and verifying signatures.
 * VerifyCmsSignature finds each signer's certificate in the embedded store, checks its chain
 * through the BouncyCastle overload of VerifyCertificateChain, which converts certificates to
 * X509Certificate2 and builds an X509Chain with online revocation checking, and VerifyChainStatus
 * then decides which chain errors to tolerate. Only after the chain passes is the signature itself
 * checked and the signer's content digest returned.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Solid.Common.Logging;

using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using BcAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using BcTime = Org.BouncyCastle.Asn1.Cms.Time;

namespace Solid.Common.Signing
{
    public static class SignatureUtils
    {
        private const string CrlDistributionPointsOid = "2.5.29.31";
        private const string AuthorityInfoAccessOid = "1.3.6.1.5.5.7.1.1";
        /// <summary>
        /// Maps the RSA, DSA and EC public-key OIDs to the names SignerUtilities expects; any other
        /// OID makes GetEncryptionAlgorithmName throw.
        /// </summary>
        private static readonly Dictionary<string, string> encryptionAlgorithmMap = new()
        {
            { "1.2.840.113549.1.1.1", "RSA" },
            { "1.2.840.10040.4.1", "DSA" },
            { "1.2.840.10045.2.1", "ECDSA" }
        };

        /// <summary>
        /// Relies on HashAlgorithmName.TryFromOid, so for example the SHA-256 OID
        /// 2.16.840.1.101.3.4.2.1 gives "SHA256"; unrecognised OIDs throw.
        /// </summary>
        public static string GetDigestAlgorithmName(string oid)
        {
            HashAlgorithmName value;
            if (HashAlgorithmName.TryFromOid(oid, out value))
                return value.Name;

            throw new CryptographicException("Unknown digest algorithm OID: " + oid);
        }

        public static string GetEncryptionAlgorithmName(string oid)
        {
            string algorithmName;

            if (encryptionAlgorithmMap.TryGetValue(oid, out algorithmName))
                return algorithmName;

            throw new CryptographicException("Unknown encryption algorithm OID: " + oid);
        }

        /// <summary>
        /// Joins the two names into a BouncyCastle algorithm string and resolves it to an OID; a
        /// SHA-256 digest OID with the RSA key OID 1.2.840.113549.1.1.1 becomes "SHA256withRSA" and
        /// then the sha256WithRSAEncryption OID.
        /// </summary>
        public static DerObjectIdentifier GetSignatureAlgorithmOid(DerObjectIdentifier digestOid, DerObjectIdentifier encryptionOid)
        {
            string digestAlgorithm = GetDigestAlgorithmName(digestOid.ToString()!);
            string encryptionAlgorithm = GetEncryptionAlgorithmName(encryptionOid.ToString()!);
            return SignerUtilities.GetObjectIdentifier(digestAlgorithm + "with" + encryptionAlgorithm);
        }

        /// <summary>
        /// Same name-building as GetSignatureAlgorithmOid but returns the string without resolving
        /// it to an OID.
        /// </summary>
        public static string GetSignatureAlgorithmName(string digestOid, string encryptionOid)
        {
            string digestAlgorithm = GetDigestAlgorithmName(digestOid);
            string encryptionAlgorithm = GetEncryptionAlgorithmName(encryptionOid);
            return digestAlgorithm + "with" + encryptionAlgorithm;
        }
        public static List<X509CertificateStructure> ParseCertificates(byte[] signature)
        {
            return ParseCertificates(new CmsSignedData(signature));
        }

        /// <summary>
        /// A null selector makes EnumerateMatches return every certificate in the CMS certificate
        /// set, in the order the store yields them.
        /// </summary>
        public static List<X509CertificateStructure> ParseCertificates(CmsSignedData signedData)
        {
            IStore<Org.BouncyCastle.X509.X509Certificate> certificates = signedData.GetCertificates();
            List<X509CertificateStructure> certificateList = [];

            foreach (Org.BouncyCastle.X509.X509Certificate certificate in certificates.EnumerateMatches(null))
            {
                certificateList.Add(X509CertificateStructure.GetInstance(certificate.CertificateStructure));
            }

            return certificateList;
        }

        /// <summary>
        /// The result is the DER SET OF attributes; DER orders set members by their encodings, so
        /// the bytes come out the same whatever order the attributes were added in, which matters
        /// when these bytes are hashed and signed.
        /// </summary>
        public static byte[] EncodeAttributes(Asn1EncodableVector attributes)
        {
            AttributeTable attributeTable = new(attributes);
            DerSet setOfAttributes = new(attributeTable.ToAsn1EncodableVector());
            return setOfAttributes.GetEncoded();
        }

        /// <summary>
        /// Builds the three standard signed attributes: content type, digest of the content, and
        /// the current UTC signing time; the 2049 argument is the upper bound used for the
        /// two-digit UTCTime year.
        /// </summary>
        public static Asn1EncodableVector CreateCmsSignedAttributes(Asn1Object contentType, byte[] messageDigest)
        {
            Asn1EncodableVector attributes = new()
            {
                new BcAttribute(
                    CmsAttributes.ContentType,
                    new DerSet(contentType)),
                new BcAttribute(
                    CmsAttributes.MessageDigest,
                    new DerSet(new DerOctetString(messageDigest))),
                new BcAttribute(
                    CmsAttributes.SigningTime,
                    new DerSet(new DerUtcTime(DateTime.UtcNow, 2049)))
            };
            return attributes;
        }

        /// <summary>
        /// Stores a fixed prefix followed by the product version, UTF-8 encoded, as an octet string
        /// under a private attribute OID.
        /// </summary>
        public static BcAttribute CreateAppVersionAttribute()
        {
            byte[] appVersionValue = System.Text.Encoding.UTF8.GetBytes("SSNSV1" + AppConstants.ProductVersion);
            return new BcAttribute(
                new DerObjectIdentifier("1.2.84.1.1.8.2.1.6.56.8.4.3600.52.0"),
                new DerSet(new DerOctetString(appVersionValue)));
        }

        /// <summary>
        /// The berEncoded flag switches the set and octet string to BER forms, which may be encoded
        /// differently from DER, for example in constructed pieces; the attribute OID is the same
        /// either way.
        /// </summary>
        public static BcAttribute CreateDataStoreAttribute(byte[] dataStore, bool berEncoded = false)
        {
            DerObjectIdentifier dataStoreOID = new("1.2.84.1.1.8.2.1.6.56.8.4.3600.52.1");
            Asn1Set dataStoreAttributeValue;

            if (!berEncoded)
                dataStoreAttributeValue = new DerSet(new DerOctetString(dataStore));
            else
                dataStoreAttributeValue = new BerSet(new BerOctetString(dataStore));

            return new BcAttribute(dataStoreOID, dataStoreAttributeValue);
        }

        /// <summary>
        /// For RFC3161, the whole timestamp token (its ContentInfo) becomes one attribute under
        /// attributeId, defaulting to id-aa-signatureTimeStampToken. For the Sectigo format, every
        /// SignerInfo of the response goes into a single countersignature attribute and attributeId
        /// is not used. Any other format returns an empty vector.
        /// </summary>
        public static Asn1EncodableVector CreateCounterSignatureAttributes(CmsSignedData counterSignature, TimestampFormat timestampFormat = TimestampFormat.RFC3161, DerObjectIdentifier? attributeId = null)
        {
            Asn1EncodableVector counterSignatureAttributes = [];

            if (timestampFormat == TimestampFormat.RFC3161)
            {
                attributeId ??= PkcsObjectIdentifiers.IdAASignatureTimeStampToken;
                counterSignatureAttributes.Add(new BcAttribute(
                    attributeId,
                    new DerSet(counterSignature.ContentInfo!.ToAsn1Object())
                ));
            }
            else if (timestampFormat == TimestampFormat.Sectigo)
            {
                SignerInformationStore signerInformationStore = counterSignature.GetSignerInfos();
                Asn1EncodableVector counterSignerInfo = [];

                foreach (SignerInformation signer in signerInformationStore)
                {
                    counterSignerInfo.Add(signer.SignerInfo!.ToAsn1Object());
                }
                counterSignatureAttributes.Add(new BcAttribute(
                    CmsAttributes.CounterSignature,
                    new DerSet(counterSignerInfo)
                ));
            }

            return counterSignatureAttributes;
        }

        public static byte[]? VerifyCmsSignature(byte[] signature)
        {
            return VerifyCmsSignature(new CmsSignedData(signature));
        }

        /// <summary>
        /// Returns the content digest of the first signer that has a matching certificate in the
        /// embedded store; a chain or signature failure on that certificate throws rather than
        /// trying another, and when no signer has a matching certificate the result is null.
        /// </summary>
        public static byte[]? VerifyCmsSignature(CmsSignedData signedData)
        {
            IStore<Org.BouncyCastle.X509.X509Certificate> certStore = signedData.GetCertificates();
            foreach (SignerInformation signer in signedData.GetSignerInfos().GetSigners())
            {
                foreach (Org.BouncyCastle.X509.X509Certificate cert in certStore.EnumerateMatches(signer.SignerID as ISelector<Org.BouncyCastle.X509.X509Certificate>))
                {
                    if (!VerifyCertificateChain(cert, certStore))
                        throw new CryptographicException("Certificate chain validation failed.");

                    if (!signer.Verify(cert.GetPublicKey()))
                        throw new CryptographicException("Signature validation failed.");

                    return signer.GetContentDigest();
                }
            }
            return null;
        }

        /// <summary>
        /// True when the certificate has a CRL distribution points or authority information access
        /// extension, meaning revocation data could have been fetched.
        /// </summary>
        private static bool HasRevocationInfo(X509Certificate2 cert)
        {
            foreach (System.Security.Cryptography.X509Certificates.X509Extension ext in cert.Extensions)
            {
                if (ext.Oid?.Value == CrlDistributionPointsOid ||
                    ext.Oid?.Value == AuthorityInfoAccessOid)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts chain status entries that still count as failures after ignoring an unsupported
        /// critical extension, unknown revocation on a certificate with no CRL or AIA extension,
        /// and InvalidExtension, which is skipped without logging. For example,
        /// RevocationStatusUnknown on a certificate that does have a CRL extension is counted and
        /// fails the chain.
        /// </summary>
        public static bool VerifyChainStatus(X509Chain chain)
        {
            int errors = 0;
            foreach (X509ChainElement chainElement in chain.ChainElements)
            {
                foreach (X509ChainStatus item in chainElement.ChainElementStatus)
                {
                    if (item.Status == X509ChainStatusFlags.HasNotSupportedCriticalExtension)
                    {
                        Log.Report(LogMessageType.Warning, "Ignoring unknown critical extension");
                        continue;
                    }

                    if (item.Status == X509ChainStatusFlags.RevocationStatusUnknown)
                    {
                        if (!HasRevocationInfo(chainElement.Certificate))
                        {
                            Log.Report(LogMessageType.Warning, "Ignoring missing revocation info in certificate");
                            continue;
                        }
                    }

                    if (item.Status != X509ChainStatusFlags.InvalidExtension)
                    {
                        errors++;
                        Log.Report(LogMessageType.Error, "Certificate chain error", new OrderedDictionary<string, object> { { "status", item.StatusInformation } });
                    }
                }
            }

            return errors == 0;
        }

        /// <summary>
        /// Checks revocation online for every certificate in the chain; when Build fails,
        /// VerifyChainStatus decides whether the errors are tolerable. Any exception is written to
        /// Trace and yields false rather than propagating.
        /// </summary>
        public static bool VerifyCertificateChain(X509Certificate2 cert, X509Certificate2Collection? extraCerts = null)
        {
            try
            {
                using (X509Chain chain = new())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                    if (extraCerts != null)
                        chain.ChainPolicy.ExtraStore.AddRange(extraCerts);

                    if (!chain.Build(cert))
                        return VerifyChainStatus(chain);

                    return true;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Certificate chain validation failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Converts the certificate and every other certificate in the CMS store to
        /// X509Certificate2, offering the others as the extra store so intermediates shipped in the
        /// signature can complete the chain.
        /// </summary>
        public static bool VerifyCertificateChain(Org.BouncyCastle.X509.X509Certificate cert, IStore<Org.BouncyCastle.X509.X509Certificate> certStore)
        {
            X509Certificate2 coreCert = X509CertificateLoader.LoadCertificate(cert.GetEncoded());
            X509Certificate2Collection extraCerts = [];
            foreach (Org.BouncyCastle.X509.X509Certificate certificate in certStore.EnumerateMatches(null))
            {
                if (!certificate.Equals(cert))
                    extraCerts.Add(X509CertificateLoader.LoadCertificate(certificate.GetEncoded()));
            }
            return VerifyCertificateChain(coreCert, extraCerts);
        }
    }
}
