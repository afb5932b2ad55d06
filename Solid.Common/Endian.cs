/*
 * Reverses byte order, for single integers through the Swap overloads and in place inside a byte
 * buffer holding a marshaled struct image. The reflection overload walks the struct's public
 * fields and finds each one by its marshaled offset. It reverses primitive, enum and fixed-size
 * array data when the wanted order differs from the host's. Nested structs recurse with the offset
 * carried forward and the field's byte order passed down.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Solid.Common
{
    public class Endian
    {
        public static UInt16 Swap(UInt16 value)
        {
            // E.g. 0x1234 becomes 0x3412.
            return (UInt16)(((value & 0x00ff) << 8) | ((value & 0xff00) >> 8));
        }

        public static Int16 Swap(Int16 value)
        {
            // Reuses the unsigned swap on the same 16 bits; e.g. 0x0080 (128) becomes 0x8000,
            // which reads back as -32768.
            return (Int16)Swap((UInt16)value);
        }

        public static UInt32 Swap(UInt32 value)
        {
            // Each mask isolates one byte and the shift mirrors its position: 0x11223344 becomes
            // 0x44332211.
            return
                ((value & 0x000000ff) << 24) |
                ((value & 0x0000ff00) << 8) |
                ((value & 0x00ff0000) >> 8) |
                ((value & 0xff000000) >> 24);
        }

        public static Int32 Swap(Int32 value)
        {
            return (Int32)Swap((UInt32)value);
        }

        public static UInt64 Swap(UInt64 value)
        {
            // Same mask-and-shift scheme over eight bytes: byte k moves to byte 7-k.
            return
                ((value & 0x00000000000000FF) << 56) |
                ((value & 0x000000000000FF00) << 40) |
                ((value & 0x0000000000FF0000) << 24) |
                ((value & 0x00000000FF000000) << 8) |
                ((value & 0x000000FF00000000) >> 8) |
                ((value & 0x0000FF0000000000) >> 24) |
                ((value & 0x00FF000000000000) >> 40) |
                ((value & 0xFF00000000000000) >> 56);
        }

        public static Int64 Swap(Int64 value)
        {
            return (Int64)Swap((UInt64)value);
        }

        /// <summary>
        /// endianness is the byte order of the data in the buffer; a primitive is reversed only
        /// when that differs from the host order, so one call converts in either direction.
        /// </summary>
        public static void Swap(Type type, byte[] data, Endianness endianness, Int32 startOffset = 0)
        {
            var fields = type.GetFields();
            foreach (var field in fields)
            {
                Type fieldType = field.FieldType;
                // Statics take no room in the instance image, and strings and char arrays keep
                // their byte order.
                if (field.IsStatic || fieldType == typeof(String) || fieldType == typeof(Char[]))
                    continue;

                Endianness fieldEndianness = endianness;
                Object[] attrs = field.GetCustomAttributes(typeof(EndianAttribute), false);
                if (attrs != null && attrs.Length > 0)
                    fieldEndianness = ((EndianAttribute)attrs[0]).Endian;
                // Struct fields and struct arrays skip this shortcut and are always walked, since
                // their own fields may carry a different EndianAttribute.
                Type leafType = fieldType.IsArray ? fieldType.GetElementType() : fieldType;
                if (BitConverter.IsLittleEndian == (fieldEndianness == Endianness.LittleEndian) && (leafType.IsPrimitive || leafType.IsEnum))
                    continue;

                int offset = (int)Marshal.OffsetOf(type, field.Name);

                if (fieldType.IsEnum)
                    fieldType = Enum.GetUnderlyingType(fieldType);

                int currentOffset = startOffset + offset;
                if (fieldType.IsPrimitive)
                    Array.Reverse(data, currentOffset, Marshal.SizeOf(fieldType));
                else if (fieldType.IsArray)
                {
                    // Arrays without MarshalAs are passed over, since the element count comes from
                    // SizeConst.
                    attrs = field.GetCustomAttributes(typeof(MarshalAsAttribute), false);
                    if (attrs != null && attrs.Length > 0)
                    {
                        int fixedArraySize = ((MarshalAsAttribute)attrs[0]).SizeConst;

                        var elementType = fieldType.GetElementType();
                        if (elementType == typeof(byte))
                        {
                            // A byte array is reversed as one block: 01 02 03 04 becomes 04 03 02
                            // 01.
                            Array.Reverse(data, currentOffset, fixedArraySize);
                        }
                        else
                        {
                            // With Int32 elements and SizeConst 3, the 4-byte reversals start at
                            // currentOffset, +4 and +8.
                            for (int i = 0; i < fixedArraySize; i++)
                            {
                                if (elementType.IsPrimitive)
                                    Array.Reverse(data, currentOffset, Marshal.SizeOf(elementType));
                                else
                                    Swap(fieldType.GetElementType(), data, fieldEndianness, currentOffset);
                                currentOffset += Marshal.SizeOf(elementType);
                            }
                        }
                    }
                }
                else
                    Swap(fieldType, data, fieldEndianness, currentOffset);
            }
        }
    }
}
