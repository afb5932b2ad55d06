/*
 * Maps JWS algorithm names and certificate keys onto the JwsAlgorithm enum, and maps enum values
 * onto the hash name, key family and elliptic curve a signer needs. Both string-taking methods go
 * through ConvertFromString, so any name the enum does not define ends in a JwsException.
 * Certificates are classified by public key type and size; a BouncyCastle certificate is first
 * converted to an X509Certificate2. The extension methods throw for values they have no mapping
 * for, except TryGetECCurve, which returns null.
 */
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Solid.Common
{
    internal static class JwsAlgorithmUtilities
    {
        public static JwsAlgorithm ConvertFromString(string algorithm)
        {
            // Case-insensitive, so "es256" parses as ES256; Enum.TryParse also accepts numeric
            // strings.
            if (!Enum.TryParse(algorithm, true, out JwsAlgorithm alg))
            {
                throw new JwsException("Unsupported algorithm");
            }

            return alg;
        }

        /// <summary>
        /// Get the elliptic curve to use for a specified algorithm
        /// </summary>
        /// <exception cref="JwsException"></exception> 
        public static ECCurve GetECCurveForAlgorithm(string algorithm)
        {
            // Only the three ES values map to a curve; ES512 uses P-521, not a 512-bit curve, and
            // HS or RS names reach the default and throw.
            switch (ConvertFromString(algorithm))
            {
                case JwsAlgorithm.ES256:
                    return ECCurve.NamedCurves.nistP256;
                case JwsAlgorithm.ES384:
                    return ECCurve.NamedCurves.nistP384;
                case JwsAlgorithm.ES512:
                    return ECCurve.NamedCurves.nistP521;
                default:
                    throw new JwsException("Unsupported algorithm");
            }
        }

        public static JwsAlgorithm GetFromCertificate(X509Certificate2 certificate)
        {
            // RSA is checked first; an RSA key of a size not listed falls through to the EC check,
            // finds no ECDSA key, and ends in the exception below.
            var rsa = certificate.GetRSAPublicKey();
            if (rsa != null)
            {
                // Key size picks the digest: 2048 bits gives RS256, 3072 gives RS384, 4096 gives
                // RS512.
                switch (rsa.KeySize)
                {
                    case 3072:
                        return JwsAlgorithm.RS384;
                    case 2048:
                        return JwsAlgorithm.RS256;
                    case 4096:
                        return JwsAlgorithm.RS512;
                }
            }

            var ecc = certificate.GetECDsaPublicKey();
            if (ecc != null)
            {
                // EC key size is the curve size, so a P-521 key (521 bits) gives ES512.
                switch (ecc.KeySize)
                {
                    case 384:
                        return JwsAlgorithm.ES384;
                    case 256:
                        return JwsAlgorithm.ES256;
                    case 521:
                        return JwsAlgorithm.ES512;
                }
            }

            throw new JwsException("Unsupported certificate signature algorithm");
        }

        public static JwsAlgorithm GetFromCertificate(Org.BouncyCastle.X509.X509Certificate certificate)
        {
            // Converts through DotNetUtilities so both overloads share the same key-size rules.
            return GetFromCertificate(new X509Certificate2(DotNetUtilities.ToX509Certificate(certificate)));
        }
    }

    internal static class JwsAlgorithmExtensions
    {
        /// <summary>
        /// Get the hash algorithm
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public static string GetHashAlgorithm(this JwsAlgorithm algorithm)
        {
            // HS values give HMAC names, while RS and ES values share a plain SHA-2 name from
            // HashAlgorithmName; for example, RS384 and ES384 both give "SHA384".
            switch (algorithm)
            {
                case JwsAlgorithm.HS256:
                    return "HMACSHA256";
                case JwsAlgorithm.HS384:
                    return "HMACSHA384";
                case JwsAlgorithm.HS512:
                    return "HMACSHA512";
                case JwsAlgorithm.RS256:
                case JwsAlgorithm.ES256:
                    return HashAlgorithmName.SHA256.Name;
                case JwsAlgorithm.RS384:
                case JwsAlgorithm.ES384:
                    return HashAlgorithmName.SHA384.Name;
                case JwsAlgorithm.RS512:
                case JwsAlgorithm.ES512:
                    return HashAlgorithmName.SHA512.Name;
                default:
                    throw new InvalidOperationException("Algorithm not supported");
            }
        }

        /// <summary>
        /// Get the encryption algorithm
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public static string GetEncryptionAlgorithm(this JwsAlgorithm algorithm)
        {
            // HS values have no asymmetric key family and throw.
            switch (algorithm)
            {
                case JwsAlgorithm.RS256:
                case JwsAlgorithm.RS384:
                case JwsAlgorithm.RS512:
                    return "RSA";
                case JwsAlgorithm.ES256:
                case JwsAlgorithm.ES384:
                case JwsAlgorithm.ES512:
                    return "ECDSA";
                default:
                    throw new InvalidOperationException("Encryption algorithm not supported");
            }
        }

        public static ECCurve GetECCurve(this JwsAlgorithm algorithm)
        {
            // Same mapping as GetECCurveForAlgorithm, but from an already-parsed enum value.
            switch (algorithm)
            {
                case JwsAlgorithm.ES256:
                    return ECCurve.NamedCurves.nistP256;
                case JwsAlgorithm.ES384:
                    return ECCurve.NamedCurves.nistP384;
                case JwsAlgorithm.ES512:
                    return ECCurve.NamedCurves.nistP521;
                default:
                    throw new JwsException("Unsupported algorithm");
            }
        }

        public static ECCurve? TryGetECCurve(this JwsAlgorithm algorithm)
        {
            // Any exception from GetECCurve is swallowed, so RS256 or HS256 give null instead of
            // throwing.
            try
            {
                return algorithm.GetECCurve();
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
