/*
 * Writes and reads the integers described in the summary.
 */
using System.IO;

namespace Solid.VCDiff;

/// <summary>RFC 3284 (section 2) integers: base 128, most significant digit first, bit 7 set on all but the last byte.</summary>
public static class VarInt
{
    public static int VarIntLength(long value)
    {
        var length = 1;
        // Counts 7-bit groups: 300 shifts to 2 and then to 0, giving 2 bytes, and zero still takes
        // 1 byte.
        while ((value >>= 7) != 0)
        {
            length++;
        }
        return length;
    }

    public static byte[] ToVarInt(long value)
    {
        var length = VarIntLength(value);
        var result = new byte[length];
        // Filling from the end puts the lowest group last without bit 7, so 300 becomes 0x82 0x2C.
        for (var i = length - 1; i >= 0; i--)
        {
            result[i] = (byte)((value & 0x7f) | (i == length - 1 ? 0 : 0x80));
            value >>= 7;
        }
        return result;
    }

    public static long ReadVarInt64(Stream stream)
    {
        return Read(stream, long.MaxValue);
    }

    public static int ReadVarInt32(Stream stream)
    {
        return (int)Read(stream, int.MaxValue);
    }

    private static long Read(Stream stream, long max)
    {
        long result = 0;
        while (true)
        {
            var b = stream.ReadByte();
            if (b < 0)
            {
                throw new InvalidDataException("Unexpected end of stream reading integer");
            }
            // Once result exceeds max>>7, another 7-bit group would pass max, so the read throws
            // instead of wrapping.
            if (result > (max >> 7))
            {
                throw new InvalidDataException("Integer overflow");
            }
            result = (result << 7) | (long)(b & 0x7f);
            if ((b & 0x80) == 0)
            {
                return result;
            }
        }
    }
}
