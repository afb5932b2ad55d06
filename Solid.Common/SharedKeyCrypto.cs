/*
 * Provides random strings, salts and iteration counts, and sets up and runs a password-keyed
 * symmetric cipher. InitSymmetric derives the key with PBKDF2 over a password and salt, fixes CBC
 * mode and zero padding, and either sets or generates the IV. Transform then pushes a byte range
 * through an encryptor or decryptor taken from that algorithm.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Solid.Common
{
    public class SharedKeyCrypto
    {
        public static string RandomString(char[] allowedChars, int size)
        {
            var bytes = new byte[size];
            using (var rng = RandomNumberGenerator.Create())
            {
                // GetNonZeroBytes yields values 1 to 255, and each is mapped to allowedChars by
                // remainder; with 62 characters, a byte of 64 picks index 2.
                rng.GetNonZeroBytes(bytes);

                var stringBuilder = new StringBuilder(size);

                foreach (byte bite in bytes)
                {
                    stringBuilder.Append(allowedChars[bite % allowedChars.Length]);
                }

                return stringBuilder.ToString();
            }
        }

        public static byte[] GenerateSalt()
        {
            return GenerateSalt(16);
        }

        public static byte[] GenerateSalt(int saltLength)
        {
            byte[] salt = new byte[saltLength];

            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetNonZeroBytes(salt);
                return salt;
            }
        }


        public static ushort GenerateSaltIterations()
        {
            return GenerateSaltIterations(1024, 4096);
        }

        public static ushort GenerateSaltIterations(ushort min, ushort max)
        {
            // Next excludes max, so the default range is 1024 to 4095.
            return (ushort)(new Random()).Next(min, max);
        }

        public static SymmetricAlgorithm InitSymmetric(SymmetricAlgorithm algorithm, byte[] iV, byte[] salt, int iterations, string password, int keyBitLength)
        {
            if (!algorithm.ValidKeySize(keyBitLength))
            {
                throw new InvalidOperationException("Invalid key size");
            }

            // set the algorithm parameters
            algorithm.Mode = CipherMode.CBC;
            // With zero padding the decrypted output is a whole number of blocks, so callers
            // needing the exact plaintext length must keep it themselves.
            algorithm.Padding = PaddingMode.Zeros;

            // generate the key from the password and salt, and initialize the current IV if not specified
            algorithm.Key = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA1, keyBitLength / 8);

            if (iV != null)
            {
                algorithm.IV = iV;
            }
            else
            {
                algorithm.GenerateIV();
            }

            return algorithm;
        }

        public static byte[] Transform(byte[] bytes, Func<ICryptoTransform> selectCryptoTransform)
        {
            return Transform(bytes, 0, bytes.Length, selectCryptoTransform);
        }

        public static byte[] Transform(byte[] bytes, int offset, int bytesUsed, Func<ICryptoTransform> selectCryptoTransform)
        {
            using (var ms = new MemoryStream())
            {
                // The CryptoStream is disposed before ToArray so its final block is flushed into
                // ms.
                using (var cs = new CryptoStream(ms, selectCryptoTransform(), CryptoStreamMode.Write))
                {
                    cs.Write(bytes, offset, bytesUsed);
                }

                return ms.ToArray();
            }
        }
    }
}
