namespace Solid.Common.Extensions {
    using System;

    public static class GuidExtensions {
        /// <summary>
        /// The 16 bytes of the guid as four 32-bit values.
        /// </summary>
        public static uint[] ToUInt32Array(this Guid guid) {
            var bytes = guid.ToByteArray();
            var values = new uint[4];
            // Raw byte copy, so each value reads four consecutive guid bytes in the machine's byte
            // order.
            Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }
    }
}
