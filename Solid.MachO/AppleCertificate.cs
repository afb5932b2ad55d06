/*
 * Maps Apple certificate extension and signature attribute identifiers, stored as Description
 * strings on enum members, to OID forms usable with .NET X509 lookups and BouncyCastle. It also
 * classifies signing certificates by which extension they carry. FindTeamCertificate and
 * GetCertificateExtension test the same three extensions but resolve several matches in opposite
 * priority.
 */
using Org.BouncyCastle.Asn1;
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using Solid.Common.Extensions;

namespace Solid.MachO
{
    public static class AppleCertificate
    {
        public enum Extension
        {
            [Description("1.2.840.113635.100.6.2.6")]
            DeveloperSdk,

            [Description("1.2.840.113635.100.6.1.7")]
            ThirdParty,

            [Description("1.2.840.113635.100.6.1.13")]
            Developer,

            [Description("1.2.840.113635.100.6.1.12")]
            MacDeveloper,
        }

        public enum Attributes
        {
            [Description("1.2.840.113635.100.9.1")]
            CodeDirectoryHashes,

            [Description("1.2.840.113635.100.9.2")]
            CodeDirectory,
        }

        public static string GetOid(this Extension id)
        {
            // Returns the dotted OID string kept in the member's Description attribute; GetBytes
            // passes that string to ConvertOid.ToByteArray.
            return id.ToDescriptionString();
        }

        public static byte[] GetBytes(this Extension id)
        {
            return ConvertOid.ToByteArray(GetOid(id));
        }

        public static DerObjectIdentifier GetOid(this Attributes id)
        {
            // Attributes are wrapped as a DerObjectIdentifier for BouncyCastle ASN.1 use, unlike
            // Extension, which yields a string.
            return new DerObjectIdentifier(id.ToDescriptionString());
        }

        public static X509Certificate2 FindTeamCertificate(X509Certificate2Collection certificates)
        {
            // Each later match overwrites the earlier one, so MacDeveloper wins over Developer and
            // Developer wins over ThirdParty. Within a group the first certificate is taken, and
            // the result is null when nothing matches.
            X509Certificate2 result = null;
            // With validOnly set to false, certificates are found by extension regardless of chain
            // validity or expiry.
            var thirdParty = certificates.Find(X509FindType.FindByExtension, GetOid(Extension.ThirdParty), false);
            if (thirdParty.Count > 0)
            {
                result = thirdParty[0];
            }
            var developer = certificates.Find(X509FindType.FindByExtension, GetOid(Extension.Developer), false);
            if (developer.Count > 0)
            {
                result = developer[0];
            }
            var macDeveloper = certificates.Find(X509FindType.FindByExtension, GetOid(Extension.MacDeveloper), false);
            if (macDeveloper.Count > 0)
            {
                result = macDeveloper[0];
            }
            return result;
        }

        public static X509Certificate2 FindCertificateByExtension(X509Certificate2Collection certificates, Extension find)
        {
            // Returns null when no certificate carries the extension.
            return certificates.Find(X509FindType.FindByExtension, GetOid(find), false).FirstOrDefault();
        }

        public static string GetCertificateTeamId(X509Certificate2 certificate)
        {
            // The team identifier is read from the OU component of the subject name.
            return DistinguishedName.GetAttributeValue(certificate.Subject, "OU");
        }

        public static Extension GetCertificateExtension(X509Certificate2 certificate)
        {
            // Checked in the order ThirdParty, Developer, MacDeveloper, and the first one present
            // wins; a certificate carrying none of them throws ArgumentException.
            if (certificate.Extensions[GetOid(Extension.ThirdParty)] != null)
            {
                return Extension.ThirdParty;
            }
            if (certificate.Extensions[GetOid(Extension.Developer)] != null)
            {
                return Extension.Developer;
            }
            if (certificate.Extensions[GetOid(Extension.MacDeveloper)] != null)
            {
                return Extension.MacDeveloper;
            }
            throw new ArgumentException("Certificate does not have a valid Apple extension");
        }
    }
}
