/*
 * Loads X.509 certificates from a PKCS#12 file or from the current-user or local-machine Windows
 * store and returns them as a collection, with issuing certificates appended. Load reads the file
 * with BouncyCastle and rebuilds the first private-key entry into a temporary in-memory PKCS#12,
 * so the resulting X509Certificate2 carries its private key. It then adds that entry's chain and
 * the store's other certificates. Both loaders finish with AddCertificatesInChain and return null
 * instead of an empty collection.
 */
using Microsoft.Win32;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Security.Cryptography;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Crypto.Parameters;
using Solid.Common.Extensions;
using X509_ = Org.BouncyCastle.X509.X509Certificate;
using BC_ = Org.BouncyCastle.Crypto.Parameters;

namespace Solid.Common
{
	public class PKCS12
	{
		/// <summary>
		/// Shared random source used only when saving the temporary PKCS#12 in
		/// CreateCertificateWithPrivateKey.
		/// </summary>
		static readonly SecureRandom Rand = new SecureRandom();

		static X509Certificate2 CreateCertificateWithPrivateKey(X509CertificateEntry CertEntry, AsymmetricKeyEntry KeyEntry)
		{
			using (var ms = new MemoryStream())
			{
				// A fresh GUID password protects the in-memory PFX only between Save and the
				// X509Certificate2 constructor, which both receive it.
				var Password = System.Guid.NewGuid().ToString();
				var builder = new Pkcs12StoreBuilder();
				builder.SetUseDerEncoding(true);
				var store = builder.Build();

				// The subject DN is the alias for both the certificate and the key entry, so the
				// key entry is bound to that certificate.
				var friendlyName = CertEntry.Certificate.SubjectDN.ToString();
				store.SetCertificateEntry(friendlyName, CertEntry);

				store.SetKeyEntry(friendlyName, KeyEntry, new[] { CertEntry });

				store.Save(ms, Password.ToCharArray(), Rand);

				// Exportable lets the private key be exported again later, and PersistKeySet keeps
				// the key container when the object is disposed.
				return new X509Certificate2(ms.ToArray(), Password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
			}
		}

		public static void AddCertificatesInChain(X509Certificate2Collection Certificates)
		{
			try
			{
				foreach (X509Certificate2 cert in Certificates)
				{
					var chain = new X509Chain();
					chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
					// AllFlags ignores chain validation errors, and revocation is not checked, so
					// untrusted or expired issuers found on the system still appear as chain
					// elements.
					chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
					chain.Build(cert);
					foreach (X509ChainElement chainElement in chain.ChainElements)
					{
						var found = false;
						foreach (X509Certificate2 cert2 in Certificates)
						{
							// Presence is judged by serial number only, not by issuer or
							// thumbprint.
							if (chainElement.Certificate.SerialNumber == cert2.SerialNumber)
							{
								found = true;
								break;
							}
						}
						if (!found)
						{
							Certificates.Add(chainElement.Certificate);
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public static X509Certificate2Collection LoadFromStore(string Store, string Identity, System.IProgress<AsyncStatus> Progress = null)
		{
			X509Store _store = null;
			if (string.Compare(Store, "user", ignoreCase: true) == 0 || string.Compare(Store, "my", ignoreCase: true) == 0)
			{
				_store = new X509Store(StoreLocation.CurrentUser);
			}
			else if (string.Compare(Store, "machine", ignoreCase: true) == 0)
			{
				_store = new X509Store(StoreLocation.LocalMachine);
			}
			_store.Open(OpenFlags.ReadOnly);

			X509Certificate2Collection Certificates = null;

			// A thumbprint match is tried first and subject name only if none matches; validOnly
			// false keeps expired or untrusted certificates.
			Certificates = _store.Certificates.Find(X509FindType.FindByThumbprint, Identity, false);
			if (Certificates.Count == 0)
			{
				Certificates = _store.Certificates.Find(X509FindType.FindBySubjectName, Identity, false);
			}

			AddCertificatesInChain(Certificates);

			_store.Close();

			if (Certificates.Count == 0) Certificates = null;

			return Certificates;
		}
		public static X509Certificate2Collection Load(string PKCS12File, string PKCS12Password, System.IProgress<AsyncStatus> Progress = null)
		{
			Pkcs12Store store = new Pkcs12StoreBuilder().Build();

			X509Certificate2Collection returnCerts = null;
			try
			{
				if (!string.IsNullOrEmpty(PKCS12File))
				{
					// A null or empty password becomes an empty char array rather than null.
					char[] PKCS12PasswordChars = string.Empty.ToCharArray();
					if (!string.IsNullOrEmpty(PKCS12Password))
					{
						PKCS12PasswordChars = PKCS12Password.ToCharArray();
					}

					using (FileStream f = System.IO.File.Open(PKCS12File, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						store.Load(f, PKCS12PasswordChars);
					}
				}

				if (store != null)
				{
					string privateCert = null;
					returnCerts = new X509Certificate2Collection();
					foreach (string alias in store.Aliases)
					{
						AsymmetricKeyEntry pk = store.GetKey(alias);
						// Only the first alias holding a private key is converted; the break below
						// ends the search after its chain is added.
						if (store.IsKeyEntry(alias) && pk.Key.IsPrivate)
						{
							X509Certificate2 cert = CreateCertificateWithPrivateKey(store.GetCertificate(alias), pk);
							privateCert = cert.Thumbprint;
							returnCerts.Add(cert);
							// the chain certificates (the CA) often have no alias of their own
							foreach (X509CertificateEntry entry in store.GetCertificateChain(alias) ?? new X509CertificateEntry[0])
							{
								X509Certificate2 chainCert = new X509Certificate2(entry.Certificate.ToSystemX509Certificate());
								// Chain entries are added only if no certificate with the same
								// thumbprint is already present.
								if (returnCerts.Find(X509FindType.FindByThumbprint, chainCert.Thumbprint, false).Count == 0) returnCerts.Add(chainCert);
							}
							break;
						}
					}
					if (returnCerts.Count > 0)
					{
						// Certificates under any alias are appended, but only when a private-key
						// certificate was found first.
						foreach (string alias in store.Aliases)
						{
							X509Certificate2 cert = new X509Certificate2(store.GetCertificate(alias).Certificate.ToSystemX509Certificate());
							if (returnCerts.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count == 0)
							{
								returnCerts.Add(cert);
							}
						}
					}

					AddCertificatesInChain(returnCerts);
				}

				if (returnCerts.Count == 0)
				{
					returnCerts = null;
				}
			}
			catch (Exception ex)
			{
				// Any failure, such as a missing file or a wrong password, is reported through
				// Progress and yields null.
				AsyncStatusExtensions.Report(Progress, ex, null);
				returnCerts = null;
			}
			return returnCerts;
		}
	}
}
