using System.Text;

namespace Solid.MachO;

/// <summary>
/// Converts object identifiers to and from their encoded byte form.
///
/// The first byte holds the first two values as (Value1 * 40) + Value2.
/// The remaining values are written 7 bits at a time, with the top bit set on every byte but the last.
/// </summary>
public static class ConvertOid
{
    /// <summary>
    /// Converts the oid to byte array.
    /// </summary>
    /// <param name="oid">The oid.</param>
    /// <returns></returns>
    public static byte[] ToByteArray(string oid)
    {
        // Every part must be a decimal number, or Convert throws a FormatException.
        string[] parts = oid.Split('.');
        List<byte> returnValue = new List<byte>();

        // First byte we hard code to the special rule as we start the count and appending at later bytes are not
        // remultiplied by forty.
        if (parts.Length > 0)
            returnValue.Add((byte)(Convert.ToInt32(parts[0]) * 40));
        // The first byte must hold Value1 * 40 + Value2, so the sum must stay at or below 255; 1.2
        // gives 42.
        if (parts.Length > 1)
            returnValue[0] += Convert.ToByte(parts[1]);

        // Run through the rest, not passing the first one
        for (int i = 2; i < parts.Length; i++)
        {
            int val = Convert.ToInt32(parts[i]);
            Stack<byte> stack = new Stack<byte>();

            // A zero value is still written as one byte
            if (val == 0)
                stack.Push(0);

            // The first byte pushed holds the low seven bits and has no continue flag; the stack
            // then yields the high bytes first, so 840 becomes 0x86 0x48.
            while (val != 0)
            {
                // Shift our bytes by 7 each time.  OR in the top bit as 1 if it is not the last byte
                byte theByte = (byte)((val & 0x7f) // Mask our value with the first 7 bits
                    | ((stack.Count == 0) ? 0x00 : 0x80)); // OR our 7 bits with our signal continue flag (bit 8) if there are more numbers

                // Shift 7 bit to process the next byte
                val = val >> 7;

                // Since we are going to reverse the array, push it into a stack LIFO stack
                stack.Push(theByte);
            }

            // Done popping all bytes out, add them to our list
            returnValue.AddRange(stack);
        }

        // Return the array
        return returnValue.ToArray();
    }

    /// <summary>
    /// Converts the oid from byte array.
    /// </summary>
    /// <param name="oid">The oid.</param>
    /// <returns></returns>
    public static string FromByteArray(byte[] oid)
    {
        StringBuilder returnValue = new StringBuilder();

        // First byte holds the first two values
        if (oid.Length > 0)
            returnValue.AppendFormat("{0}.{1}", oid[0] / 40, oid[0] % 40);

        // val carries across bytes until one without the top bit ends the value; continuation
        // bytes at the very end are dropped.
        int val = 0;
        for (int i = 1; i < oid.Length; i++)
        {
            // Shift our value by 7
            // Then OR in last 7 bits from our byte
            val = (val << 7) | (oid[i] & 0x7f);

            // If the continue flag is not set, record the val
            if ((oid[i] & 0x80) == 0)
            {
                // For 0x86 0x48 this appends ".840".
                returnValue.Append('.');
                returnValue.Append(Convert.ToString(val));
                val = 0;
            }
        }

        return returnValue.ToString();
    }

}
