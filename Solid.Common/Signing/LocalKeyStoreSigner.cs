using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Solid.Common.Extensions;
using Solid.Common.Logging;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Solid.Common.Signing
{
    /// <summary>
    /// Signs with a private key held as one of RSA, ECDsa, DSA or PKCS11, together with the
    /// certificates passed through GetFullCertificateChain. Every operation below picks its path by
    /// testing the runtime type of the key.
    /// </summary>
    public class LocalKeyStoreSigner : AsymmetricSigner
    {
        private static readonly Pkcs11InteropFactories pkcs11InteropFactories = new();

        /// <summary>
        /// Typed as object because a PKCS11 token key has no common base with the .NET algorithms.
        /// GetAsymmetricAlgorithm limits which types it can hold.
        /// </summary>
        private readonly object key;

        public LocalKeyStoreSigner(object key, X509Certificate2Collection certificates)
        {
            Certificates = GetFullCertificateChain(certificates);
            // Normalising here means a certificate or a BouncyCastle CRT key is turned into a .NET
            // algorithm once. An unsupported key makes the constructor throw.
            this.key = GetAsymmetricAlgorithm(key);
        }

        public LocalKeyStoreSigner(object key, X509CertificateEntry[] certificateEntries)
        {
            X509Certificate2Collection certificates = new();
            foreach (X509CertificateEntry certEntry in certificateEntries)
            {
                // BouncyCastle certificates are converted to .NET form in the order the entries
                // are given.
                var certificate = DotNetUtilities.ToX509Certificate(certEntry.Certificate);
                certificates.Add(new X509Certificate2(certificate));
            }

            Certificates = GetFullCertificateChain(certificates);
            this.key = GetAsymmetricAlgorithm(key);
        }

        /// <summary>
        /// Gets an asymmetric algorithm for the specified key.
        /// </summary>
        /// <remarks>The supported key types are certificates with an RSA or EC private key, BouncyCastle RSA keys, DSA, ECDsa, RSA and PKCS11.</remarks>
        /// <param name="key">The key from which to retrieve the asymmetric algorithm.</param>
        /// <exception cref="System.Exception">Cannot access asymmetric algorithm or unsupported private key encryption algorithm</exception>
        public static object GetAsymmetricAlgorithm(object key)
        {
            // RSA is tried before ECDsa. A certificate with neither private key, including one
            // with only a DSA key, throws.
            if (key is X509Certificate2 certificate)
            {
                var rsa = certificate.GetRSAPrivateKey();
                if (rsa != null)
                {
                    return rsa;
                }

                var ecdsa = certificate.GetECDsaPrivateKey();
                if (ecdsa != null)
                {
                    return ecdsa;
                }

                throw new Exception("Cannot access asymmetric algorithm");
            }

            if (key is RsaPrivateCrtKeyParameters rsaParameters)
            {
                // Only the CRT form of a BouncyCastle RSA private key is accepted. A plain
                // RsaKeyParameters falls through to the unsupported exception.
                return RSA.Create(DotNetUtilities.ToRSAParameters(rsaParameters));
            }

            // These are returned as the same instance the caller passed in.
            if (key is DSA || key is ECDsa || key is RSA || key is PKCS11)
            {
                return key;
            }

            throw new Exception("Unsupported private key encryption algorithm");
        }

        private static void SetSmartCardPin(CngKey key, string pin)
        {
            byte[] pinBytes;
            // The buffer always ends in a UTF-16 null character. Example: "1234" encodes to 8
            // bytes, and 2 zero bytes are added for 10 in total. The pin must be non-empty, since
            // its last character is read; the caller checks this.
            if (pin[pin.Length - 1] == '\0')
            {
                pinBytes = Encoding.Unicode.GetBytes(pin);
            }
            else
            {
                pinBytes = new byte[Encoding.Unicode.GetByteCount(pin) + 2];
                Encoding.Unicode.GetBytes(pin, 0, pin.Length, pinBytes, 0);
            }

            key.SetProperty(new CngProperty("SmartCardPin", pinBytes, CngPropertyOptions.None));
        }

        public static X509Certificate LoadCertificateFromPem(string path)
        {
            PemReader pemReader = new(new StreamReader(path));
            byte[] content = pemReader.ReadPemObject().Content;
            return new X509CertificateParser().ReadCertificate(content);
        }

        public static X509Certificate LoadCertificateFromDer(string path)
        {
            return new X509CertificateParser().ReadCertificate(File.OpenRead(path));
        }

        public static X509Certificate LoadCertificateFromFile(string path)
        {
            // The extension decides the format and is compared case-insensitively. Any other
            // extension throws.
            if (path.EndsWith(".der", StringComparison.OrdinalIgnoreCase))
            {
                return LoadCertificateFromDer(path);
            }

            if (path.EndsWith(".pem", StringComparison.OrdinalIgnoreCase))
            {
                return LoadCertificateFromPem(path);
            }

            X509Certificate certificate;
            if (path.EndsWith(".cer", StringComparison.OrdinalIgnoreCase))
            {
                // A .cer file may be DER or PEM, so DER is tried first. If the PEM attempt also
                // fails, its exception propagates.
                try
                {
                    certificate = LoadCertificateFromDer(path);
                }
                catch (Exception)
                {
                    certificate = LoadCertificateFromPem(path);
                }
            }
            else
            {
                throw new Exception("Unknown certificate file type");
            }

            return certificate;
        }

        /// <summary>
        /// Loads a private key from the specified PEM-encoded data.
        /// </summary>
        /// <param name="pem">The PEM-encoded private key data.</param>
        /// <param name="curve">The elliptic curve to use for the private key. If null, the curve will be determined based on the key
        /// size.</param>
        /// <exception cref="System.NotSupportedException">Unsupported curve size</exception>
        /// <exception cref="System.IO.FileLoadException">Unable to load private key from pem</exception>
        public static AsymmetricAlgorithm LoadPrivateKeyFromPem(string pem, ECCurve? curve = null)
        {
            PemReader pemReader = new(new StringReader(pem));

            AsymmetricAlgorithm? key = null;
            object pemObject;
            // Stops after the first object that yields a key. Certificates and other object types
            // in the same PEM are skipped.
            while ((pemObject = pemReader.ReadObject()) != null && key == null)
            {
                if (pemObject is AsymmetricCipherKeyPair keyPair)
                {
                    // A key pair is unwrapped to its private half so the type checks below apply
                    // to it.
                    pemObject = keyPair.Private;
                }

                if (pemObject is ECPrivateKeyParameters ecKey)
                {
                    if (!curve.HasValue)
                    {
                        // Without an explicit curve, the field size in bits picks a NIST curve,
                        // e.g. 521 gives nistP521. A supplied curve is used as given.
                        string curveName = ecKey.Parameters.Curve.FieldSize switch
                        {
                            256 => "nistP256",
                            384 => "nistP384",
                            521 => "nistP521",
                            _ => throw new NotSupportedException("Unsupported curve size")
                        };
                        curve = ECCurve.CreateFromFriendlyName(curveName);
                    }

                    // The public point Q is computed as G·D. It is normalised so the affine
                    // coordinates can be read.
                    var point = ecKey.Parameters.G.Multiply(ecKey.D).Normalize();
                    key = ECDsa.Create(new ECParameters
                    {
                        Curve = curve.Value,
                        D = Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray((ecKey.Parameters.Curve.FieldSize + 7) / 8, ecKey.D),
                        Q = new System.Security.Cryptography.ECPoint
                        {
                            X = point.AffineXCoord.GetEncoded(),
                            Y = point.AffineYCoord.GetEncoded()
                        }
                    });
                }
                else if (pemObject is RsaPrivateCrtKeyParameters rsaPrivateKey)
                {
                    key = RSA.Create(DotNetUtilities.ToRSAParameters(rsaPrivateKey));
                }
                else if (pemObject is RsaKeyParameters rsaKey)
                {
                    // RsaPrivateCrtKeyParameters derives from RsaKeyParameters, so the CRT branch
                    // must stay first. This branch also accepts keys that carry no CRT values.
                    key = RSA.Create(DotNetUtilities.ToRSAParameters(rsaKey));
                }
            }

            // Reached when the PEM holds no objects, or holds only certificates or unsupported key
            // types.
            if (key == null)
            {
                throw new FileLoadException("Unable to load private key from pem");
            }

            return key;
        }

        /// <summary>
        /// Loads a cryptographic key and associated certificates from the specified PEM-formatted string.
        /// </summary>
        /// <param name="pem">The PEM-formatted string containing the key and certificates to be loaded.</param>
        /// <param name="curve">The elliptic curve to use when creating the AsymmetricSigner instance.
        /// If null, the curve will be determined based on the key size.</param>
        /// <returns>An AsymmetricSigner instance initialized with the loaded key and certificates.</returns>
        /// <exception cref="System.NotSupportedException">Unsupported curve size</exception>
        /// <exception cref="System.IO.FileLoadException">Unable to load private key from pem</exception>
        public static AsymmetricSigner LoadFromPem(string pem, ECCurve? curve = null)
        {
            X509Certificate2Collection certificates = new();
            certificates.ImportFromPem(pem);

            object? key = null;
            // A certificate that already carries a private key is preferred. Otherwise the key is
            // parsed from the same PEM text.
            foreach (X509Certificate2 certificate in certificates)
            {
                if (certificate.HasPrivateKey)
                {
                    key = GetAsymmetricAlgorithm(certificate);
                    break;
                }
            }

            if (key == null)
            {
                key = LoadPrivateKeyFromPem(pem, curve);
            }

            // The collection may be empty here. LoadFromFile rejects that case for .pem files.
            return new LocalKeyStoreSigner(key, certificates);
        }

        /// <summary>
        /// Loads a cryptographic signer from a file, supporting PEM, P12 and other PKCS #12 files.
        /// </summary>
        /// <param name="path">The file path or URI of the certificate or key file. PKCS #7 (.p7b) files are not supported.</param>
        /// <param name="password">The password used to decrypt the private key or certificate file, if required. Can be null or empty for unencrypted files.</param>
        /// <returns>An AsymmetricSigner instance initialized with the loaded certificate and corresponding private key.</returns>
        /// <exception cref="FileLoadException">The file type is unsupported, the file cannot be loaded, or required cryptographic material is missing.</exception>
        public static AsymmetricSigner LoadFromFile(string path, string? password)
        {
            // Extension checks are case-insensitive. Any extension other than .p7b or .pem is read
            // as PKCS #12.
            if (path.EndsWith(".p7b", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new FileLoadException("PKCS #7 (.p7b) is not supported. Certificate must contain a private key.");
            }

            if (path.EndsWith(".pem", StringComparison.InvariantCultureIgnoreCase))
            {
                AsymmetricSigner signer = LoadFromPem(File.ReadAllText(path));
                if (signer.Certificates.Count == 0)
                {
                    throw new FileLoadException("PEM must contain public certificates and private key");
                }

                return signer;
            }

            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            try
            {
                // An empty path leaves the store empty, so no alias matches and the
                // FileLoadException below is thrown.
                if (!string.IsNullOrEmpty(path))
                {
                    // A null or empty password is passed as an empty char array.
                    char[] passwordChars = string.Empty.ToCharArray();
                    if (!string.IsNullOrEmpty(password))
                    {
                        passwordChars = password.ToCharArray();
                    }

                    using MemoryStream certMemoryStream = new();
                    Retry.Do(() =>
                    {
                        // Clears bytes left by a failed attempt so a retry does not append to
                        // them.
                        certMemoryStream.SetLength(0);
                        Uri uri;
                        FileInfo fileInfo = new(path);
                        // An existing local file is read through a file URI built from its full
                        // path. Any other string must parse as a URI.
                        if (fileInfo.Exists)
                        {
                            uri = new Uri(fileInfo.FullName);
                        }
                        else
                        {
                            uri = new Uri(path);
                        }

                        using var stream = uri.ToReadableStream(0);
                        stream.CopyTo(certMemoryStream);
                        // Rewinds so store.Load reads from the first byte.
                        certMemoryStream.Seek(0, SeekOrigin.Begin);
                    }, AppConstants.RetryDelay);

                    store.Load(certMemoryStream, passwordChars);
                }

                // The first alias that has a key entry wins, and its chain comes from the store.
                foreach (string alias in store.Aliases)
                {
                    if (store.IsKeyEntry(alias))
                    {
                        AsymmetricKeyEntry keyEntry = store.GetKey(alias);
                        return new LocalKeyStoreSigner(keyEntry.Key, store.GetCertificateChain(alias));
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a wrong password, is logged and replaced by the
                // FileLoadException below, which names the path.
                Log.Report(ex, null);
            }

            throw new FileLoadException("Unable to load pkcs #12 file", path);
        }

        /// <summary>
        /// Returns the Android Package Kit (APK) algorithm identifier corresponding to the current encryption key type.
        /// </summary>
        /// <exception cref="NotSupportedException">Unsupported private key encryption algorithm</exception>
        public uint GetAPKAlgorithmId()
        {
            // https://developer.android.com/reference/android/content/pm/SignatureSchemeV3AAlgorithm
            return key switch
            {
                ECDsa => 0x0201,
                DSA => 0x0301,
                RSA => 0x0103,
                _ => throw new NotSupportedException("Unsupported private key encryption algorithm")
            };
        }

        /// <summary>
        /// Loads an asymmetric signer from a certificate stored in the specified Windows certificate store using the provided identity.
        /// </summary>
        /// <param name="store">The name of the certificate store to open. Supported values are "user" or "my" for the current user's store, or "machine" for the local machine's store. The comparison is case-insensitive.</param>
        /// <param name="identity">The identifier used to locate the certificate. This can be either the certificate thumbprint or the subject name.</param>
        /// <returns>An AsymmetricSigner instance initialized with the certificate and its corresponding private key.</returns>
        /// <exception cref="FileLoadException">Certificate not found in store. or Certificate must contain a private key.</exception>
        /// <exception cref="InvalidOperationException">Thrown if <paramref name="store"/> is not a supported value.</exception>
        /// <exception cref="CryptographicException">Thrown if the certificate store cannot be opened or accessed.</exception>
        public static AsymmetricSigner LoadFromCertificateStore(string store, string identity)
        {
            X509Store? certStore = null;
            // Store names are compared case-insensitively. "user" and "my" both open the current
            // user's personal store.
            if (string.Compare(store, "user", true) == 0 || string.Compare(store, "my", true) == 0)
            {
                certStore = new X509Store(StoreLocation.CurrentUser);
            }
            else if (string.Compare(store, "machine", true) == 0)
            {
                certStore = new X509Store(StoreLocation.LocalMachine);
            }
            else
            {
                throw new InvalidOperationException("Unsupported certificate store");
            }

            certStore.Open(OpenFlags.ReadOnly);

            // Thumbprint is tried before subject name. Passing false for validOnly includes
            // certificates that fail validation.
            X509Certificate2Collection certificates = certStore.Certificates.Find(X509FindType.FindByThumbprint, identity, false);
            if (certificates.Count == 0)
            {
                certificates = certStore.Certificates.Find(X509FindType.FindBySubjectName, identity, false);
            }

            if (certificates.Count == 0)
            {
                throw new FileLoadException("Certificate not found in store.", identity);
            }

            // The first match holding a private key supplies the key. All matches are passed on as
            // the certificate collection.
            X509Certificate2? cert = certificates.FirstOrDefault(certificate => certificate.HasPrivateKey);
            if (cert == null)
            {
                throw new FileLoadException("Certificate must contain a private key.");
            }

            certStore.Close();
            return new LocalKeyStoreSigner(cert, certificates);
        }

        /// <summary>
        /// Creates an AsymmetricSigner instance using a key from a Cryptography Key Storage Provider (CNG KSP) and a public certificate file.
        /// </summary>
        /// <param name="providerName">The name of the key storage provider that contains the key to use for signing or encryption.</param>
        /// <param name="keyAlias">The alias or name of the key within the specified key storage provider.</param>
        /// <param name="publicKeyPath">The file path to the public certificate (.der, .pem or .cer).</param>
        /// <param name="smartCardPin">The PIN used to access the smart card associated with the key, if required. Pass null if not applicable.</param>
        /// <returns>An AsymmetricSigner instance that can be used to sign or verify data using the specified key.</returns>
        /// <exception cref="CryptographicException">Thrown if the key cannot be accessed.</exception>
        /// <exception cref="NotSupportedException">Unsupported key algorithm</exception>
        /// <exception cref="FileLoadException">Public key not supplied with key storage provider.</exception>
        [SupportedOSPlatform("windows")]
        public static AsymmetricSigner LoadFromKeyStorageProvider(string providerName, string keyAlias, string publicKeyPath, string? smartCardPin = null)
        {
            using CngKey key = CngKey.Open(keyAlias, new CngProvider(providerName), CngKeyOpenOptions.None);

            // The PIN is set on the key before it is wrapped, so the RSA, ECDsa or DSA object uses
            // it.
            if (!string.IsNullOrEmpty(smartCardPin))
            {
                SetSmartCardPin(key, smartCardPin);
            }

            object provider;
            if (key.AlgorithmGroup == CngAlgorithmGroup.Rsa)
            {
                provider = new RSACng(key);
            }
            else if (key.AlgorithmGroup == CngAlgorithmGroup.ECDsa || key.AlgorithmGroup == CngAlgorithmGroup.ECDiffieHellman)
            {
                provider = new ECDsaCng(key);
            }
            else if (key.AlgorithmGroup == CngAlgorithmGroup.Dsa)
            {
                provider = new DSACng(key);
            }
            else
            {
                throw new NotSupportedException("Unsupported key algorithm");
            }

            X509Certificate2Collection certificates = new();
            // Only this one certificate is supplied. An unknown extension throws inside
            // LoadCertificateFromFile.
            X509Certificate? publicCertificate = LoadCertificateFromFile(publicKeyPath);
            if (publicCertificate != null)
            {
                var certificate = DotNetUtilities.ToX509Certificate(publicCertificate);
                certificates.Add(new X509Certificate2(certificate));
            }

            if (certificates.Count == 0)
            {
                throw new FileLoadException("Public key not supplied with key storage provider.");
            }

            return new LocalKeyStoreSigner(provider, certificates);
        }

        /// <summary>
        /// Loads a PKCS#11 library and retrieves the signing key and certificates from the specified token.
        /// </summary>
        /// <param name="uri">The PKCS#11 URI. Must include a valid "module-path" query parameter.</param>
        /// <returns>An AsymmetricSigner instance configured with the private key and certificate chain from the PKCS#11 token.</returns>
        /// <exception cref="FileLoadException">Thrown if the "module-path" is missing, no matching slot is found, or the signing key cannot be retrieved from the token.</exception>
        public static AsymmetricSigner LoadFromPkcs11Library(string uri)
        {
            Pkcs11Uri? pkcs11Uri = new(uri);

            if (pkcs11Uri.ModulePath == null)
            {
                throw new FileLoadException("Pkcs11 uri does not specify module-path query parameter");
            }

            // The library is loaded on every call.
            IPkcs11Library library = pkcs11InteropFactories.Pkcs11LibraryFactory.LoadPkcs11Library(pkcs11InteropFactories, pkcs11Uri.ModulePath, AppType.MultiThreaded);

            List<ISlot> slots = Pkcs11UriUtils.GetMatchingSlotList(pkcs11Uri, library, SlotsType.WithTokenPresent);
            if (slots == null || slots.Count == 0)
            {
                throw new FileLoadException("No slots match the pkcs11 uri");
            }

            // Only the first slot with a token that matches the URI is used.
            ISlot slot = slots[0];
            ISlotInfo slotInfo = slot.GetSlotInfo();
            Log.Report("Pkcs11 slot", new OrderedDictionary<string, object>
            {
                { "id", slotInfo.SlotId },
                { "description", slotInfo.SlotDescription },
                { "manufacturerId", slotInfo.ManufacturerId }
            });

            // Read-only session, logged in as the normal user with the PIN taken from the URI.
            ISession session = slot.OpenSession(SessionType.ReadOnly);
            session.Login(CKU.CKU_USER, pkcs11Uri.PinValue);

            ITokenInfo tokenInfo = slot.GetTokenInfo();
            Log.Report("Pkcs11 slot token", new OrderedDictionary<string, object>
            {
                { "label", tokenInfo.Label },
                { "manufacturerId", tokenInfo.ManufacturerId },
                { "model", tokenInfo.Model },
                { "serialNumber", tokenInfo.SerialNumber },
                { "hardwareVersion", tokenInfo.HardwareVersion },
                { "firmwareVersion", tokenInfo.FirmwareVersion }
            });

            PKCS11 provider = new(library, session);
            // The certificate is looked up by the URI object label. Zero or several matches throw.
            X509Certificate2Collection certChain = provider.GetCertificateChain(pkcs11Uri.Object);
            provider.SigningObjectHandle = provider.GetPrivateKey(pkcs11Uri);
            if (provider.SigningObjectHandle == null)
            {
                throw new FileLoadException("Failed to locate pkcs11 signing key");
            }

            return new LocalKeyStoreSigner(provider, certChain);
        }

        public static bool VerifySignature(object key, byte[] data, byte[] signature, string algorithm, bool raw = false)
        {
            // raw selects the fixed-width r||s form, e.g. 64 bytes for P-256. Otherwise a DER
            // SEQUENCE is used. RSA ignores this and always uses PKCS #1 v1.5.
            DSASignatureFormat format = raw ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation : DSASignatureFormat.Rfc3279DerSequence;

            if (key is ECDsa ecdsa)
            {
                return ecdsa.VerifyData(data, signature, new HashAlgorithmName(algorithm), format);
            }

            if (key is DSA dsa)
            {
                return dsa.VerifyData(data, signature, new HashAlgorithmName(algorithm), format);
            }

            if (key is RSA rsa)
            {
                return rsa.VerifyData(data, signature, new HashAlgorithmName(algorithm), RSASignaturePadding.Pkcs1);
            }

            throw new NotSupportedException("Unsupported private key encryption algorithm");
        }

        public static byte[] GenerateSignature(object key, string algorithm, byte[] data, bool raw = false)
        {
            DSASignatureFormat format = raw ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation : DSASignatureFormat.Rfc3279DerSequence;

            if (key is ECDsa ecdsa)
            {
                return ecdsa.SignData(data, new HashAlgorithmName(algorithm), format);
            }

            if (key is DSA dsa)
            {
                return dsa.SignData(data, new HashAlgorithmName(algorithm), format);
            }

            // Data goes to the token unhashed, since the chosen mechanism hashes it. raw is not
            // applied to this key type.
            if (key is PKCS11 pkcs11)
            {
                return pkcs11.SignData(data, new HashAlgorithmName(algorithm));
            }

            if (key is RSA rsa)
            {
                // Hashing first and then calling SignHash gives the same PKCS #1 v1.5 signature
                // that SignData would.
                return rsa.SignHash(data.ToHash(algorithm), new HashAlgorithmName(algorithm), RSASignaturePadding.Pkcs1);
            }

            throw new NotSupportedException("Unsupported private key encryption algorithm");
        }

        public override byte[] GenerateSignature(string algorithm, byte[] data, bool raw = false)
        {
            return GenerateSignature(key, algorithm, data, raw);
        }

        public static byte[] GenerateHMACSignature(string algorithm, byte[] key, byte[] data)
        {
            using HMAC hmac = SupportedAlgorithms.CreateHMAC(algorithm);
            hmac.Key = key;
            return hmac.ComputeHash(data);
        }

        public static bool VerifyHMACSignature(string algorithm, byte[] key, byte[] data, byte[] signature)
        {
            using HMAC hmac = SupportedAlgorithms.CreateHMAC(algorithm);
            hmac.Key = key;
            // Comparison time does not depend on where the bytes differ. A signature of a
            // different length returns false.
            return CryptographicOperations.FixedTimeEquals(hmac.ComputeHash(data), signature);
        }

        /// <summary>
        /// Only RSA keys held in process support this; a PKCS11 key throws.
        /// </summary>
        public byte[] Encrypt(byte[] data, RSAEncryptionPadding padding)
        {
            if (key is RSA rsa)
            {
                return rsa.Encrypt(data, padding);
            }

            throw new NotSupportedException("Unsupported private key encryption algorithm");
        }

        public byte[] Decrypt(byte[] data, RSAEncryptionPadding padding)
        {
            if (key is RSA rsa)
            {
                return rsa.Decrypt(data, padding);
            }

            throw new NotSupportedException("Unsupported private key encryption algorithm");
        }

        /// <summary>
        /// Gets the DER object identifier (OID) corresponding to the encryption algorithm used by the current key.
        /// </summary>
        /// <remarks>The returned OID can be used to identify the signature algorithm associated with the key.
        /// This method supports DSA, ECDSA, RSA, and PKCS#11 keys that expose these algorithms.</remarks>
        /// <exception cref="Exception">Unsupported signature algorithm</exception>
        public override DerObjectIdentifier GetEncryptionAlgorithm()
        {
            string? oid = null;

            if (key is DSA)
            {
                oid = X9ObjectIdentifiers.IdDsa.Id;
            }
            else if (key is ECDsa)
            {
                // EC keys are identified by id-ecPublicKey rather than by a signature OID.
                oid = X9ObjectIdentifiers.IdECPublicKey.Id;
            }
            else if (key is PKCS11 pkcs11)
            {
                // A token key is identified by querying its type. Any other type leaves oid null
                // and throws below.
                oid = pkcs11.GetSigningKeyType() switch
                {
                    CKK.CKK_DSA => X9ObjectIdentifiers.IdDsa.Id,
                    CKK.CKK_EC => X9ObjectIdentifiers.IdECPublicKey.Id,
                    CKK.CKK_RSA => PkcsObjectIdentifiers.RsaEncryption.Id,
                    _ => null
                };
            }
            else if (key is RSA)
            {
                oid = PkcsObjectIdentifiers.RsaEncryption.Id;
            }

            if (oid == null)
            {
                throw new Exception("Unsupported signature algorithm");
            }

            return new DerObjectIdentifier(oid);
        }
    }
}
