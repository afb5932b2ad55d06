/*
 * Serves as the base for signers whose private-key operation a subclass supplies through
 * GenerateSignature(string, byte[], bool). This class holds the certificate chain and the
 * timestamp settings, and it assembles the signed output as ASN.1. A subclass must fill
 * Certificates, as AzureKeyVaultSigner does through GetFullCertificateChain, before
 * LeafCertificate, GetIssuerAndSerialNumber or GetAsn1CertificateChain are used. Callers first
 * obtain a raw signature, then pass it with signed and unsigned attribute vectors to
 * GenerateCmsSignature or GeneratePkcs7Signature, which wrap it as PKCS#7 SignedData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Solid.Common.Extensions;
using Solid.Common.Logging;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;

namespace Solid.Common.Signing;

public abstract class AsymmetricSigner
{
    Uri timestampUri;

    /// <summary>
    /// Defaults to RFC 3161; the TimestampUri setter can switch it to Authenticode, and
    /// CanGenerateCounterSignature reads it.
    /// </summary>
    public TimestampFormat TimestampFormat = TimestampFormat.RFC3161;

    /// <summary>
    /// Implemented by subclasses to sign data with the named digest algorithm, such as "SHA256";
    /// every overload here passes raw through unchanged.
    /// </summary>
    public abstract byte[] GenerateSignature(string algorithm, byte[] data, bool raw = false);
    public abstract DerObjectIdentifier GetEncryptionAlgorithm();
    /// <summary>
    /// Read by position: LeafCertificate takes index 0, and GetAsn1CertificateChain keeps the
    /// collection's order.
    /// </summary>
    public X509Certificate2Collection Certificates { get; protected set; }

    public Uri TimestampUri
    {
        get => timestampUri;
        set
        {
            // A URI whose fragment is #authenticode, compared case-insensitively, selects the
            // Authenticode format, and the fragment is stripped before storing. Any other value,
            // including null, is stored as given and leaves TimestampFormat as it was.
            if (value != null && string.Compare(value.Fragment, "#authenticode", StringComparison.OrdinalIgnoreCase) == 0)
            {
                TimestampFormat = TimestampFormat.Authenticode;
                var builder = new UriBuilder(value)
                {
                    Fragment = string.Empty
                };
                timestampUri = builder.Uri;
            }
            else
                timestampUri = value;
        }
    }

    public void SetTimestampUri(string url)
    {
        // Null or empty text clears the URI; other text goes through new Uri, which throws on
        // malformed input.
        TimestampUri = string.IsNullOrEmpty(url) ? null : new Uri(url);
    }

    /// <summary>
    /// Throws if Certificates is null or empty.
    /// </summary>
    public X509Certificate2 LeafCertificate => Certificates[0];

    /// <summary>
    /// Grows the collection in place with every certificate the platform chain builder finds for
    /// any member. A certificate counts as present when its serial number matches, and only the
    /// serial number is compared.
    /// </summary>
    static void AddMissingCertificates(X509Certificate2Collection certificates)
    {
        try
        {
            for (var i = 0; i < certificates.Count; i++)
            {
                // Revocation checks are off and all verification flags are set, so Build still
                // returns chain elements for certificates that would fail validation, such as
                // expired or untrusted ones.
                var chain = new X509Chain
                {
                    ChainPolicy =
                    {
                        RevocationMode = X509RevocationMode.NoCheck,
                        VerificationFlags = X509VerificationFlags.AllFlags
                    }
                };
                chain.Build(certificates[i]);

                foreach (var chainCertificate in chain.ChainElements)
                {
                    var exists = false;

                    foreach (var certificate in certificates)
                    {
                        if (chainCertificate.Certificate.SerialNumber == certificate.SerialNumber)
                        {
                            exists = true;
                            break;
                        }
                    }

                    if (!exists)
                    {
                        certificates.Add(chainCertificate.Certificate);
                        // Setting i to -1 lets the increment restart the loop at 0, so each newly
                        // added certificate also gets its own chain built. For example, a leaf may
                        // bring in an intermediate, and the next pass may bring in the root. The
                        // scan ends only after a full pass adds nothing, and any exception ends it
                        // with whatever was added so far.
                        i = -1;
                    }
                }
            }
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// Copies the input so the caller's collection stays unchanged, completes the copy, then orders
    /// it by NotBefore, latest first. Because LeafCertificate reads index 0, the most recently
    /// issued certificate is treated as the leaf.
    /// </summary>
    protected static X509Certificate2Collection GetFullCertificateChain(X509Certificate2Collection certificates)
    {
        var fullChain = new X509Certificate2Collection();

        foreach (var certificate in certificates)
            fullChain.Add(certificate);

        AddMissingCertificates(fullChain);

        var orderedChain = new X509Certificate2Collection();

        foreach (var certificate in fullChain.OrderByDescending(c => c.NotBefore))
            orderedChain.Add(certificate);

        return orderedChain;
    }

    /// <summary>
    /// Re-encodes each .NET certificate through BouncyCastle so the chain can go into the
    /// certificates [0] field of SignedData.
    /// </summary>
    public Asn1EncodableVector GetAsn1CertificateChain()
    {
        var certificates = new Asn1EncodableVector();

        foreach (var certificate in Certificates)
        {
            var instance = Asn1Object.FromByteArray(DotNetUtilities.FromX509Certificate(certificate).GetEncoded());
            var structure = X509CertificateStructure.GetInstance(instance);
            certificates.Add(structure);
        }

        return certificates;
    }

    /// <summary>
    /// Logs the identifying fields of each certificate in collection order, together with the
    /// timestamp URI.
    /// </summary>
    public void PrintCertificateChain(string message)
    {
        var certificates = new List<OrderedDictionary<string, object>>();

        foreach (var certificate in Certificates)
        {
            certificates.Add(new OrderedDictionary<string, object>
            {
                { "friendlyName", certificate.FriendlyName },
                { "serialNumber", certificate.SerialNumber },
                { "thumbprint", certificate.Thumbprint },
                { "subject", certificate.Subject },
                { "issuer", certificate.Issuer },
                { "notBefore", certificate.NotBefore },
                { "notAfter", certificate.NotAfter }
            });
        }

        Log.Report(message, new OrderedDictionary<string, object>
        {
            { "chain", certificates },
            { "timestampUrl", TimestampUri }
        });
    }

    public byte[] GenerateSignature(HashAlgorithm algorithm, byte[] data, bool raw = false)
    {
        // Turns the algorithm into its name with GetName and delegates to the abstract overload.
        return GenerateSignature(algorithm.GetName(), data, raw);
    }

    public byte[] GenerateSignature(string algorithm, Asn1EncodableVector signedAttributes, bool raw = false)
    {
        // Signs the bytes that SignatureUtils.EncodeAttributes produces from the attribute vector,
        // not the content itself.
        return GenerateSignature(algorithm, SignatureUtils.EncodeAttributes(signedAttributes), raw);
    }

    public byte[] GenerateSignature(HashAlgorithm algorithm, Asn1EncodableVector signedAttributes, bool raw = false)
    {
        return GenerateSignature(algorithm, SignatureUtils.EncodeAttributes(signedAttributes), raw);
    }

    /// <summary>
    /// Checks support by signing 128 zero bytes. Any exception, whether from an unsupported
    /// algorithm or a failed key operation, gives false. In a subclass that signs remotely, the
    /// check can send a real signing request.
    /// </summary>
    public virtual bool CanGenerateSignature(string algorithm)
    {
        try
        {
            GenerateSignature(algorithm, new byte[128]);
            return true;
        }
        catch
        {
            // Ignore
        }

        return false;
    }

    public virtual bool CanGenerateCounterSignature(string algorithm)
    {
        // SHA-1 is refused unless the Authenticode timestamp format is in use; every other
        // algorithm name is accepted.
        return algorithm != HashAlgorithmName.SHA1.Name || TimestampFormat == TimestampFormat.Authenticode;
    }

    /// <summary>
    /// Builds a SignedData ContentInfo around a signature computed earlier. The encapsulated
    /// content info holds only contentType, so no content is embedded. Any countersignCertificates
    /// are appended after the signer's chain.
    /// </summary>
    public byte[] GenerateCmsSignature(DerObjectIdentifier contentType, byte[] signature, string signatureAlgorithm, byte[] messageDigest, string messageDigestAlgorithm, Asn1EncodableVector signedAttributes, Asn1EncodableVector unsignedAttributes, Asn1EncodableVector countersignCertificates = null)
    {
        var signAlgorithm = DigestUtilities.GetObjectIdentifier(signatureAlgorithm);
        var digestAlgorithm = new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(messageDigestAlgorithm), DerNull.Instance);
        var chain = GetAsn1CertificateChain();

        if (countersignCertificates != null)
            chain.AddAll(countersignCertificates);

        var signerInfo = new Asn1EncodableVector();
        // Version 1 SignerInfo goes with identifying the signer by issuer and serial number, which
        // GetIssuerAndSerialNumber supplies.
        signerInfo.Add(new DerInteger(1));
        signerInfo.Add(GetIssuerAndSerialNumber());
        signerInfo.Add(digestAlgorithm);
        // Signed attributes pass through AttributeTable and are placed as an implicitly tagged [0]
        // SET.
        signerInfo.Add(new DerTaggedObject(false, 0, new DerSet(new AttributeTable(signedAttributes).ToAsn1EncodableVector())));
        // SignatureUtils receives both the digest OID and the key's algorithm OID to choose the
        // signature algorithm identifier.
        signerInfo.Add(new AlgorithmIdentifier(SignatureUtils.GetSignatureAlgorithmOid(signAlgorithm, GetEncryptionAlgorithm()), DerNull.Instance));
        signerInfo.Add(new DerOctetString(signature));
        // Unsigned attributes go in an implicitly tagged [1] SET. Here it is BER-tagged, whereas
        // GeneratePkcs7Signature uses a DER tag.
        signerInfo.Add(new BerTaggedObject(false, 1, new BerSet(new AttributeTable(unsignedAttributes).ToAsn1EncodableVector())));

        var signerInfos = new Asn1EncodableVector();
        signerInfos.Add(new BerSequence(signerInfo));

        var signedData = new Asn1EncodableVector();
        signedData.Add(new DerInteger(1));
        // The digestAlgorithms set lists only the single digest used by the one signer.
        signedData.Add(new DerSet(digestAlgorithm));
        signedData.Add(new DerSequence(contentType));
        signedData.Add(new DerTaggedObject(false, 0, new DerSet(chain)));
        signedData.Add(new DerSet(signerInfos));

        // BouncyCastle's ContentInfo adds the explicit [0] tag around the SignedData sequence.
        return new ContentInfo(PkcsObjectIdentifiers.SignedData, new BerSequence(signedData)).GetEncoded();
    }

    /// <summary>
    /// Lays out SignedData like GenerateCmsSignature, with three differences. The caller supplies
    /// the full encapsulated content info, so content can be embedded. The SignerInfo and its
    /// unsigned-attribute tag are DER. The outer ContentInfo is assembled by hand and DER-encoded.
    /// </summary>
    public byte[] GeneratePkcs7Signature(Asn1EncodableVector encapsulatedContentInfo, byte[] signature, string signatureAlgorithm, byte[] messageDigest, string messageDigestAlgorithm, Asn1EncodableVector signedAttributes, Asn1EncodableVector unsignedAttributes, Asn1EncodableVector countersignCertificates = null)
    {
        var signAlgorithm = DigestUtilities.GetObjectIdentifier(signatureAlgorithm);
        var digestAlgorithm = new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(messageDigestAlgorithm), DerNull.Instance);
        var chain = GetAsn1CertificateChain();

        if (countersignCertificates != null)
            chain.AddAll(countersignCertificates);

        var signerInfo = new Asn1EncodableVector();
        signerInfo.Add(new DerInteger(1));
        signerInfo.Add(GetIssuerAndSerialNumber());
        signerInfo.Add(digestAlgorithm);
        signerInfo.Add(new DerTaggedObject(false, 0, new DerSet(new AttributeTable(signedAttributes).ToAsn1EncodableVector())));
        signerInfo.Add(new AlgorithmIdentifier(SignatureUtils.GetSignatureAlgorithmOid(signAlgorithm, GetEncryptionAlgorithm()), DerNull.Instance));
        signerInfo.Add(new DerOctetString(signature));
        signerInfo.Add(new DerTaggedObject(false, 1, new BerSet(new AttributeTable(unsignedAttributes).ToAsn1EncodableVector())));

        var signerInfos = new Asn1EncodableVector();
        signerInfos.Add(new DerSequence(signerInfo));

        var signedData = new Asn1EncodableVector();
        signedData.Add(new DerInteger(1));
        signedData.Add(new DerSet(digestAlgorithm));
        signedData.Add(new DerSequence(encapsulatedContentInfo));
        signedData.Add(new DerTaggedObject(false, 0, new DerSet(chain)));
        signedData.Add(new DerSet(signerInfos));

        var contentInfo = new Asn1EncodableVector();
        contentInfo.Add(PkcsObjectIdentifiers.SignedData);
        // ContentInfo requires the explicit [0] tag around SignedData.
        contentInfo.Add(new DerTaggedObject(true, 0, new DerSequence(signedData)));

        return new DerSequence(contentInfo).GetEncoded();
    }

    public IssuerAndSerialNumber GetIssuerAndSerialNumber()
    {
        // Converts the leaf to a BouncyCastle certificate so its issuer name and serial number
        // match the form used in the encoded chain.
        var certificate = DotNetUtilities.FromX509Certificate(LeafCertificate);
        return new IssuerAndSerialNumber(certificate.IssuerDN, certificate.SerialNumber);
    }

}
