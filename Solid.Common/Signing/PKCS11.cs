/*
 * Reads certificates and private keys from a PKCS#11 token through an open session and signs data
 * with the token's key. GetCertificateChain finds the leaf certificate by label, then
 * BuildFullCertificateChain walks upward by matching each issuer name against token certificates'
 * subjects. GetPrivateKey finds a key handle from a PKCS#11 URI; the caller must store a handle in
 * SigningObjectHandle before calling GetSigningKeyType or SignData, which read the key type to
 * pick a mechanism and then sign. Dispose logs out, closes and disposes the session, then disposes
 * the library.
 */
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.X509;
using System.Collections.Generic;
using Org.BouncyCastle.Security;
using System.Security.Cryptography;

using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Solid.Common.Signing
{
    public class PKCS11
    {
        public IPkcs11Library Library;
        public ISession Session;
        /// <summary>
        /// The constructor leaves this unset, while GetSigningKeyType and SignData pass it with the
        /// null-forgiving operator, so a caller must assign it first, for example with the result
        /// of GetPrivateKey.
        /// </summary>
        public IObjectHandle SigningObjectHandle;
        public PKCS11(IPkcs11Library library, ISession session)
        {
            Library = library;
            Session = session;
        }

        /// <summary>
        /// Appends the certificate whose CKA_SUBJECT equals the DER-encoded issuer name of
        /// parentCertificate, then recurses from that certificate; the walk ends at a self-issued
        /// certificate or when the token has no single match, so the collection can stay partial
        /// without any error.
        /// </summary>
        private void BuildFullCertificateChain(X509Certificate parentCertificate, ref X509Certificate2Collection certificates)
        {
            List<IObjectHandle> objectHandles = Session.FindAllObjects(
            [
                Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, parentCertificate.IssuerDN.ToAsn1Object().GetDerEncoded())
            ]);

            // Zero or several certificates with that subject end the walk quietly, unlike the leaf
            // lookup, which throws.
            if ((objectHandles == null) || (objectHandles.Count != 1))
                return;

            List<IObjectAttribute> objectAttributes = Session.GetAttributeValue(objectHandles[0], [CKA.CKA_VALUE]);

            X509CertificateParser parser = new();
            // CKA_VALUE holds the DER certificate; it is parsed with BouncyCastle to read the
            // issuer and subject names, and converted to an X509Certificate2 for the returned
            // collection.
            X509Certificate certificate = parser.ReadCertificate(objectAttributes[0].GetValueAsByteArray());
            System.Security.Cryptography.X509Certificates.X509Certificate certificate2 = DotNetUtilities.ToX509Certificate(certificate);
            certificates.Add(new X509Certificate2(certificate2));

            // Issuer equal to subject marks a self-issued root, so there is nothing above it to
            // look up.
            if (certificate.IssuerDN.Equivalent(certificate.SubjectDN))
                return;

            BuildFullCertificateChain(certificate, ref certificates);
        }

        /// <summary>
        /// Returns the leaf first and then each issuer in order; for a token holding leaf,
        /// intermediate and root, the collection has three entries in that order.
        /// </summary>
        public X509Certificate2Collection GetCertificateChain(string objectId)
        {
            X509Certificate2Collection certificates = [];
            List<IObjectHandle> objectHandles = Session.FindAllObjects(
            [
                Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, objectId)
            ]);

            // Exactly one certificate must carry the given label, so a missing or duplicated label
            // throws.
            if ((objectHandles == null) || (objectHandles.Count != 1))
                throw new Exception("Failed to locate pkcs11 signing certificate");

            List<IObjectAttribute> objectAttributes = Session.GetAttributeValue(objectHandles[0], [CKA.CKA_VALUE]);

            X509CertificateParser parser = new();
            X509Certificate certificate = parser.ReadCertificate(objectAttributes[0].GetValueAsByteArray());
            System.Security.Cryptography.X509Certificates.X509Certificate certificate2 = DotNetUtilities.ToX509Certificate(certificate);
            certificates.Add(new X509Certificate2(certificate2));

            BuildFullCertificateChain(certificate, ref certificates);

            return certificates;
        }

        /// <summary>
        /// Adds a private-key class filter to the attributes taken from the URI; when several keys
        /// match, the first handle the session returns is used, and no match gives null.
        /// </summary>
        public IObjectHandle? GetPrivateKey(Pkcs11Uri uri)
        {
            List<IObjectAttribute> objectAttributes = Pkcs11UriUtils.GetObjectAttributes(uri, Session.Factories.ObjectAttributeFactory);
            objectAttributes.Add(Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
            List<IObjectHandle> objectHandles = Session.FindAllObjects(objectAttributes);

            if ((objectHandles == null) || (objectHandles.Count == 0))
                return null;

            return objectHandles[0];
        }

        /// <summary>
        /// Reads CKA_KEY_TYPE from SigningObjectHandle and throws unless exactly one attribute
        /// comes back.
        /// </summary>
        public CKK GetSigningKeyType()
        {
            List<IObjectAttribute> keyTypeObj = Session.GetAttributeValue(SigningObjectHandle!, [CKA.CKA_KEY_TYPE]);

            if ((keyTypeObj == null) || (keyTypeObj.Count != 1))
                throw new Exception("Failed to get pkcs11 signing key type");

            return (CKK)keyTypeObj[0].GetValueAsUlong();
        }

        /// <summary>
        /// Picks a combined hash-and-sign mechanism, so the token hashes the data itself; for
        /// example an RSA key with SHA256 yields CKM_SHA256_RSA_PKCS. Any other key type, or a hash
        /// outside SHA1, SHA256, SHA384 and SHA512, falls through to NotSupportedException.
        /// </summary>
        public CKM GetSigningMechanismType(HashAlgorithmName algorithm)
        {
            CKK keyType = GetSigningKeyType();

            if (keyType == CKK.CKK_RSA)
            {
                if (algorithm == HashAlgorithmName.SHA1)
                    return CKM.CKM_SHA1_RSA_PKCS;
                else if (algorithm == HashAlgorithmName.SHA256)
                    return CKM.CKM_SHA256_RSA_PKCS;
                else if (algorithm == HashAlgorithmName.SHA384)
                    return CKM.CKM_SHA384_RSA_PKCS;
                else if (algorithm == HashAlgorithmName.SHA512)
                    return CKM.CKM_SHA512_RSA_PKCS;
            }
            else if (keyType == CKK.CKK_ECDSA)
            {
                if (algorithm == HashAlgorithmName.SHA1)
                    return CKM.CKM_ECDSA_SHA1;
                else if (algorithm == HashAlgorithmName.SHA256)
                    return CKM.CKM_ECDSA_SHA256;
                else if (algorithm == HashAlgorithmName.SHA384)
                    return CKM.CKM_ECDSA_SHA384;
                else if (algorithm == HashAlgorithmName.SHA512)
                    return CKM.CKM_ECDSA_SHA512;
            }

            throw new NotSupportedException("Unsupported pkcs11 mechanism type");
        }

        /// <summary>
        /// Passes the raw data, not a digest, because the chosen mechanism hashes on the token;
        /// each call queries the key type again.
        /// </summary>
        public byte[] SignData(byte[] data, HashAlgorithmName algorithm)
        {
            CKM mechanismType = GetSigningMechanismType(algorithm);

            using IMechanism mechanism = Session.Factories.MechanismFactory.Create(mechanismType);
            return Session.Sign(mechanism, SigningObjectHandle!, data);
        }

        /// <summary>
        /// Logout comes before closing the session, and the session is released before the library
        /// that created it.
        /// </summary>
        public void Dispose()
        {
            if (Session != null)
            {
                Session.Logout();
                Session.CloseSession();
                Session.Dispose();
            }

            Library?.Dispose();
        }
    }
}
