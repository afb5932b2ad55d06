/*
 * Packs a directory into a zip, encrypts it with AES-GCM and writes it in a versioned container,
 * and reads such a container back to the plaintext bytes. Write emits the header and version byte,
 * then a random iteration count, salt, nonce, ciphertext length, a block of random bytes the key
 * is derived from, the ciphertext and a 16-byte tag. Read consumes the same fields in the same
 * order. The key is PBKDF2-SHA1 over those random bytes after swapping adjacent pairs, so Write
 * and Read must keep identical derivation steps. AES-GCM runs through .NET AesGcm on Windows and
 * BouncyCastle elsewhere, both working in place on the data array.
 */
using ICSharpCode.SharpZipLib.Zip;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Solid.Common.Extensions;
using Solid.Common.IO;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Solid.Common
{
    public static class SkinStore
    {
        private enum Version : byte
        {
            V1 = (byte)'1'
        }

        public static readonly byte[] VXHeader = Encoding.UTF8.GetBytes("SSNSS");

        public static void AesGcmEncrypt(byte[] key, byte[] nonce, byte[] data, byte[] tag)
        {
            if (AppConstants.IsWindows)
            {
                using (var aesGcm = new AesGcm(key, tag.Length))
                {
                    aesGcm.Encrypt(nonce, data, data, tag);
                }
            }
            else
            {
                var gcm = new GcmBlockCipher(new AesEngine());
                var parameters = new AeadParameters(new KeyParameter(key), tag.Length * 8, nonce);
                // BouncyCastle writes the ciphertext followed by the tag into one buffer, which is
                // split back into data and tag below.
                var cipherBytes = new byte[data.Length + tag.Length];

                gcm.Init(true, parameters);
                int len = gcm.ProcessBytes(data, 0, data.Length, cipherBytes, 0);
                gcm.DoFinal(cipherBytes, len);
                Buffer.BlockCopy(cipherBytes, 0, data, 0, data.Length); // AesGCM mutates data, so we do that here
                Buffer.BlockCopy(cipherBytes, data.Length, tag, 0, tag.Length);
            }
        }

        public static void AesGcmDecrypt(byte[] key, byte[] nonce, byte[] data, byte[] tag)
        {
            if (AppConstants.IsWindows)
            {
                using (var aesGcm = new AesGcm(key, tag.Length))
                {
                    aesGcm.Decrypt(nonce, data, tag, data);
                }
            }
            else
            {
                var gcm = new GcmBlockCipher(new AesEngine());
                var parameters = new AeadParameters(new KeyParameter(key), tag.Length * 8, nonce);
                var cipherBytes = new byte[data.Length + tag.Length];

                gcm.Init(false, parameters);

                // BouncyCastle expects ciphertext and tag as one input, so they are joined before
                // processing; DoFinal checks the tag and throws on a mismatch.
                Buffer.BlockCopy(data, 0, cipherBytes, 0, data.Length);
                Buffer.BlockCopy(tag, 0, cipherBytes, data.Length, tag.Length);

                int len = gcm.ProcessBytes(cipherBytes, 0, cipherBytes.Length, data, 0);

                gcm.DoFinal(data, len);
            }
        }

        public static void Write(Stream target, byte[] data)
        {
            target.Write(VXHeader, 0, VXHeader.Length);
            target.WriteByte((byte)Version.V1);

            byte[] salt = SharedKeyCrypto.GenerateSalt();
            ushort iter = SharedKeyCrypto.GenerateSaltIterations();
            // iter is 1024 to 4095, so this block is 32 to 127 bytes; Read recomputes its length
            // as iter / 32 instead of storing it.
            var chars = new byte[iter / 32];

            RandomNumberGenerator.Fill(chars);

            byte[] pwd = chars.ToArray();
            // Swaps bytes 0/1, 2/3 and so on while ii + 2 < length, so for 32 bytes the last pair
            // 30/31 stays in place; Read repeats this exact loop.
            for (int ii = 0; ii + 2 < pwd.Length; ii += 2)
            {
                byte tmp = pwd[ii];
                pwd[ii] = pwd[ii + 1];
                pwd[ii + 1] = tmp;
            }
            var key = Rfc2898DeriveBytes.Pbkdf2(pwd, salt, iter, HashAlgorithmName.SHA1, 32);
            var nonce = new byte[12];
            RandomNumberGenerator.Fill(nonce);
            var tag = new byte[16];

            // Encrypts data in place, so the caller's array holds ciphertext after Write returns.
            AesGcmEncrypt(key, nonce, data, tag);

            target.WriteInt32BE(iter);
            target.WriteInt32BE(salt.Length);
            target.Write(salt, 0, salt.Length);
            target.WriteInt32BE(nonce.Length);
            target.Write(nonce, 0, nonce.Length);
            target.WriteInt32BE(data.Length);
            target.Write(chars, 0, chars.Length);
            target.Write(data, 0, data.Length);;
            target.Write(tag, 0, tag.Length);
        }

        public static byte[] Read(Stream source)
        {
            var reader = new BinaryReader(source);

            // The header bytes are skipped without being compared; only the version byte is
            // checked.
            reader.ReadBytes(VXHeader.Length);

            byte[] bytes;

            if (reader.ReadByte() == (byte)Version.V1)
            {
                int iter = reader.ReadInt32BE();
                int saltSize = reader.ReadInt32BE();
                byte[] salt = reader.ReadBytes(saltSize);
                int nonceSize = reader.ReadInt32BE();
                byte[] nonce = reader.ReadBytes(nonceSize);
                int encrSize = reader.ReadInt32BE();
                byte[] chars = reader.ReadBytes(iter / 32);

                byte[] pwd = chars.ToArray();
                for (int ii = 0; ii + 2 < pwd.Length; ii += 2)
                {
                    byte tmp = pwd[ii];
                    pwd[ii] = pwd[ii + 1];
                    pwd[ii + 1] = tmp;
                }
                var key = Rfc2898DeriveBytes.Pbkdf2(pwd, salt, iter, HashAlgorithmName.SHA1, 32);

                bytes = reader.ReadBytes(encrSize);

                // Reads 16 bytes, the largest GCM tag size, matching the 16-byte tag Write
                // appends.
                var tag = reader.ReadBytes(AesGcm.TagByteSizes.MaxSize);

                AesGcmDecrypt(key, nonce, bytes, tag);
            }
            else
            {
                throw new InvalidDataException("Incorrect version in skin store");
            }

            // Closing the reader also closes source.
            reader.Close();

            return bytes;
        }

        public static void Package(Stream outStream, DirectoryInfo source, string wildcardMask)
        {
            byte[] data;

            using (var ms = new MemoryStream())
            {
                using (var zipStream = new ZipOutputStream(ms))
                {
                    zipStream.SetLevel(9);
                    Zip.AddDirectory(zipStream, source, wildcardMask);
                }

                data = ms.ToArray();
            }

            Write(outStream, data);

            // Rewinds outStream so it can be read from the start, which requires a seekable
            // stream.
            outStream.Seek(0, SeekOrigin.Begin);
        }

        public static void Package(DirectoryInfo source, ref byte[] target, string wildcardMask)
        {
            using (var ms = new MemoryStream())
            {
                Package(ms, source, wildcardMask);
                target = ms.ToArray();
            }
        }
    }
}
