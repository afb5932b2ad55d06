/*
 * Attribute that marks a field with an Endianness value; only fields can carry it.
 */
using System;

namespace Solid.Common
{
    [AttributeUsage(AttributeTargets.Field)]
    public class EndianAttribute : Attribute
    {
        public EndianAttribute(Endianness endian)
        {
            Endian = endian;
        }

        public Endianness Endian { get; set; }
    }
}
