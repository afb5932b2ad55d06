using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Solid.Common.Json;

namespace Solid.Common.Extensions;

/// <summary>
/// Minimal set of extensions to allow for transmogrification between BC X509 certificates and .NET X509 certificates 
/// </summary>
public static class BouncyCastleExtensions {
    /// <summary>
    /// Converts a BouncyCastle X509 into a .NET X509
    /// </summary>
    public static System.Security.Cryptography.X509Certificates.X509Certificate ToSystemX509Certificate(this Org.BouncyCastle.X509.X509Certificate Certificate) {
        return new System.Security.Cryptography.X509Certificates.X509Certificate(Certificate.GetEncoded());
    }

    /// <summary>
    /// Converts a .NET X509 into a BouncyCastle X509
    /// </summary>
    public static Org.BouncyCastle.X509.X509Certificate ToBouncyX509Certificate(this System.Security.Cryptography.X509Certificates.X509Certificate Certificate) {
        return new X509CertificateParser().ReadCertificate(Certificate.GetRawCertData());
    }

    /// <summary>
    /// Converts a BouncyCastle RSA <see cref="RsaPrivateCrtKeyParameters"/> into a .NET RSA <see cref="RSACryptoServiceProvider"/>
    /// </summary>
    public static RSA ToRSA(this RsaPrivateCrtKeyParameters PrivateKey) {
        // This resolves to the CRT overload, so P, Q, DP, DQ and InverseQ are filled for the
        // private import. The caller owns and must dispose the returned provider.
        var RSAKeyParameters = PrivateKey.ToRSAParameters();
        var RSAProvider = new RSACryptoServiceProvider();
        RSAProvider.ImportParameters(RSAKeyParameters);

        return RSAProvider;
    }

    /// <summary>
    /// In BouncyCastle, Exponent holds the private exponent for a private key and the public one
    /// otherwise. So a private key yields only Modulus and D here, and a public key only Modulus
    /// and Exponent.
    /// </summary>
    public static RSAParameters ToRSAParameters(this RsaKeyParameters RsaKey) {
        var RsaParameters = new RSAParameters();
        // ToByteArrayUnsigned omits the leading sign byte, giving the unsigned big-endian form
        // RSAParameters uses. A 2048-bit modulus gives 256 bytes, not 257.
        RsaParameters.Modulus = RsaKey.Modulus.ToByteArrayUnsigned();

        if (RsaKey.IsPrivate) {
            RsaParameters.D = RsaKey.Exponent.ToByteArrayUnsigned();
        } else {
            RsaParameters.Exponent = RsaKey.Exponent.ToByteArrayUnsigned();
        }

        return RsaParameters;
    }

    /// <summary>
    /// Converts a BouncyCastle RSA <see cref="RsaPrivateCrtKeyParameters"/> into a .NET RSA <see cref="RSAParameters"/>
    /// </summary>
    public static RSAParameters ToRSAParameters(this RsaPrivateCrtKeyParameters PrivKey) {
        return new RSAParameters() {
            Modulus = PrivKey.Modulus.ToByteArrayUnsigned(),
            Exponent = PrivKey.PublicExponent.ToByteArrayUnsigned(),
            D = PrivKey.Exponent.ToByteArrayUnsigned(),
            P = PrivKey.P.ToByteArrayUnsigned(),
            Q = PrivKey.Q.ToByteArrayUnsigned(),
            DP = PrivKey.DP.ToByteArrayUnsigned(),
            DQ = PrivKey.DQ.ToByteArrayUnsigned(),
            InverseQ = PrivKey.QInv.ToByteArrayUnsigned(),
        };
    }
}
