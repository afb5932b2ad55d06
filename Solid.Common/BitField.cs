/*
 * Stores a fixed count of bits packed into 32-bit ints and offers plain and Interlocked setters,
 * whole-field bitwise operations, a popcount, and conversion to and from bytes. Bit n lives in
 * word n/32 at bit n%32. The shifts rely on C# masking an int shift count to its low five bits, so
 * 1 << n already means 1 << (n % 32). Bits past Length in the last word are not kept clear, so
 * GetCardinality masks them out and ToBytes stops at Length.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Solid.Common.Extensions;

namespace Solid.Common;

public class BitField
{
    private int[] data;
    private const int BitsPerInt = 32;
    private const int BitsPerByte = 8;

    static private int GetArrayLength(int number, int divisor)
    {
        // Ceiling division: 33 bits over 32 gives 2 words, and 0 or a negative number gives 0.
        return number > 0 ? ((number - 1) / divisor) + 1 : 0;
    }
    public BitField(int length)
    {
        this.data = new int[GetArrayLength(length, BitsPerInt)];
        this.Length = length;
    }

    public BitField(byte[] data)
    {
        this.data = new int[GetArrayLength(data.Length, (BitsPerInt / BitsPerByte))];
        this.Length = data.Length * BitsPerByte;
        for (int byte_index = 0; byte_index < data.Length; byte_index++)
        {
            // Each byte goes through ReverseBits before its bits are mapped; ToBytes makes the
            // same call per bit on the way out, so the two conversions use mirrored mappings.
            byte reverse_byte = data[byte_index].ReverseBits();
            for (int bit_index = 0; bit_index < BitsPerByte; bit_index++)
            {
                if ((reverse_byte & (1 << bit_index)) != 0)
                {
                    int map_index = (byte_index * BitsPerByte) + bit_index;
                    this.data[map_index / BitsPerInt] |= (1 << map_index);
                }
            }
        }
    }

    public void Copy(BitField source)
    {
        // Create the underlying array if not same length
        if (Length != source.Length)
        {
            // A length mismatch replaces the array; otherwise the existing words are overwritten
            // in place.
            this.data = new int[GetArrayLength(source.Length, BitsPerInt)];
            this.Length = source.Length;
        }
        // and just copy the bits
        for (int pos = 0; pos < data.Length; pos++)
        {
            data[pos] = source.data[pos];
        }
    }
    public void SetAt(int position, bool value)
    {
        if (value)
        {
            // Not atomic: this read-modify-write on a shared word can lose a concurrent update to
            // a neighbouring bit, which SetAtAtomic avoids.
            data[position / BitsPerInt] |= (1 << position);
        }
        else
        {
            data[position / BitsPerInt] &= ~(1 << position);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetAtAtomic(int position, bool value)
    {
        ref int slot = ref data[position / BitsPerInt];
        if (value)
        {
            // Interlocked Or and And update the whole word atomically, so threads setting
            // different bits of one word don't overwrite each other.
            Interlocked.Or(ref slot, (1 << position));
        }
        else
        {
            Interlocked.And(ref slot, ~(1 << position));
        }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool GetAt(int position)
    {
        return (data[position / BitsPerInt] & (1 << position)) != 0;
    }
    public int Length { get; private set; }

    public void SetAll()
    {
        for (int pos = 0; pos < data.Length; pos++)
        {
            // -1 is all ones, so this also sets the unused bits past Length in the last word.
            data[pos] = -1;
        }
    }

    public void ClearAll()
    {
        for (int pos = 0; pos < data.Length; pos++)
        {
            data[pos] = 0;
        }
    }

    public void And(BitField bits)
    {
        if (Length != bits.Length)
        {
            throw new System.IO.InvalidDataException($"BitField length doesn't match {Length}:{bits.Length}");
        }

        for (int i = 0; i < data.Length; i++)
        {
            data[i] &= bits.data[i];
        }
    }

    public void Or(BitField bits)
    {
        if (Length != bits.Length)
        {
            throw new System.IO.InvalidDataException($"BitField length doesn't match {Length}:{bits.Length}");
        }
        for (int i = 0; i < data.Length; i++)
        {
            data[i] |= bits.data[i];
        }
    }

    public void Invert()
    {
        for (int pos = 0; pos < data.Length; pos++)
        {
            data[pos] = ~data[pos];
        }
    }

    public int GetCardinality()
    {
        // Count the set bits with a parallel bit count on each word
        int[] count_internal = new int[(Length >> 5) + 1];
        // When Length is a multiple of 32 the buffer is one word longer and the mask below hits a
        // spare zero word; for Length 40 the buffer has 2 words and the mask keeps the low 8 bits
        // of the second.
        data.CopyTo(count_internal, 0);

        int cardinality = 0;
        // We only care about the bits we are counting
        // so set the fragment to 0 which should count as 0
        count_internal[count_internal.Length - 1] &= ~(-1 << (Length % BitsPerInt));

        for (int i = 0; i < count_internal.Length; i++)
        {
            int v = count_internal[i];
            // SWAR popcount: bits are summed in pairs, then nibbles, then bytes, and the multiply
            // by 0x1010101 adds the four byte counts into the top byte, which >> 24 extracts; a
            // word of 0xFF gives 8.
            v = v - ((v >> 1) & 0x55555555);
            v = (v & 0x33333333) + ((v >> 2) & 0x33333333);
            v = (((v + (v >> 4)) & 0xF0F0F0F) * 0x1010101) >> 24;
            cardinality += v;
        }
        return cardinality;
    }

    public byte[] ToBytes()
    {
        byte[] bytes = new byte[GetArrayLength(Length, BitsPerByte)];
        for (int pos = 0, limit = Length; pos < limit; pos++)
        {
            if (GetAt(pos))
            {
                // Bit n goes to byte n/8, and the mask 1 << (n % 8) is passed through ReverseBits
                // to match the constructor's mapping.
                bytes[pos / BitsPerByte] |= ((byte)(1 << (pos % BitsPerByte))).ReverseBits();
            }
        }
        return bytes;
    }
}
