/*
 * Computes a hash over JSON as Json.NET serializes it, instead of producing text. Each override
 * first lets the JsonWriter base track token state, then feeds bytes for the token into an
 * incremental HashAlgorithm. Every token is followed by one extra separator byte, so adjacent
 * values cannot run together. Callers serialize into the writer, call Generate once to finalize,
 * then read Hash.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Solid.Common.Extensions
{
    public class JsonHashWriter : JsonWriter
    {
        HashAlgorithm HashAlg = new SHA1Managed();

        public JsonHashWriter(string HashAlgorithmName)
        {
            // HashAlgorithm.Create returns null for an unrecognized name, so the first token write
            // then throws NullReferenceException.
            HashAlg = HashAlgorithm.Create(HashAlgorithmName);
        }

        /// <summary>
        /// Valid only after Generate has finalized the algorithm; each token write before that
        /// extends the running hash.
        /// </summary>
        public byte[] Hash
        {
            get
            {
                return HashAlg.Hash;
            }
        }

        /// <summary>
        /// Gives TransformFinalBlock a non-null buffer while the count passed is zero.
        /// </summary>
        byte[] Empty = new byte[1];

        public void Generate()
        {
            // Finalizing with count 0 adds no bytes, so the digest covers only the token bytes and
            // separators written so far.
            HashAlg.TransformFinalBlock(Empty, 0, 0);
        }

        public override void Flush()
        {
            
        }

        private void Write(byte[] buffer, int index, int count)
        {
            // A fresh one-byte separator is appended after every token; for example, "ab" then "c"
            // hashes as a, b, sep, c, sep rather than a, b, c.
            byte[] ByteOne = new byte[1];
            HashAlg.TransformBlock(buffer, index, count, null, 0);
            HashAlg.TransformBlock(ByteOne, 0, 1, null, 0);
        }

        private void Write(byte[] value)
        {
            Write(value, 0, value.Length);
        }

        private void Write(string value)
        {
            Write(Encoding.UTF8.GetBytes(value));
        }

        public override void WriteStartArray()
        {
            base.WriteStartArray();
            // Structural characters go through MarshalExtensions.ToBytes rather than UTF-8, so
            // their bytes are whatever that helper yields for a char.
            Write(MarshalExtensions.ToBytes<char>('[', Endianness.LittleEndian, 0));
        }

        public override void WriteEndArray()
        {
            base.WriteEndArray();
            Write(MarshalExtensions.ToBytes<char>(']', Endianness.LittleEndian, 0));
        }

        public override void WriteStartObject()
        {
            base.WriteStartObject();
            Write(MarshalExtensions.ToBytes<char>('{', Endianness.LittleEndian, 0));
        }

        public override void WriteEndObject()
        {
            base.WriteEndObject();
            Write(MarshalExtensions.ToBytes<char>('}', Endianness.LittleEndian, 0));
        }

        public override void WritePropertyName(string name)
        {
            base.WritePropertyName(name);
            // Names are hashed wrapped in quotes, unlike string values, so the name "x" and the
            // string value "x" contribute different bytes.
            Write(string.Format("\"{0}\"", name));
        }

        /// <summary>
        /// The array is hashed as-is, with no text encoding; a null array throws at value.Length.
        /// </summary>
        public override void WriteValue(byte[] value)
        {
            base.WriteValue(value);
            Write(value, 0, value.Length);
        }

        public override void WriteValue(bool value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value));
        }

        public override void WriteValue(byte value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value));
        }

        public override void WriteValue(char value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value));
        }

        public override void WriteValue(DateTime value)
        {
            base.WriteValue(value);
            // Invariant culture keeps date and numeric text, and therefore the hash, the same
            // whatever the thread's culture is.
            Write(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public override void WriteValue(DateTimeOffset value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public override void WriteValue(decimal value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public override void WriteValue(double value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public override void WriteValue(float value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public override void WriteValue(Guid value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value));
        }

        public override void WriteValue(int value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value));
        }

        public override void WriteValue(long value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value));
        }

        public override void WriteValue(sbyte value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value));
        }

        public override void WriteValue(short value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value));
        }

        public override void WriteValue(string value)
        {
            base.WriteValue(value);
            // Written without quotes or escaping, so the string hashes as its raw UTF-8 bytes plus
            // the separator.
            Write(value);
        }

        public override void WriteValue(TimeSpan value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value));
        }

        public override void WriteValue(uint value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value));
        }

        public override void WriteValue(ulong value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value));
        }

        public override void WriteValue(Uri value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value));
        }

        public override void WriteValue(ushort value)
        {
            base.WriteValue(value);
            Write(Convert.ToString(value));
        }

    }
}
