namespace Solid.Common
{
    public enum Endianness
    {
        LittleEndian,
        BigEndian,
        /// <summary>
        /// Little and Big are aliases sharing the values of LittleEndian and BigEndian.
        /// </summary>
        Little = LittleEndian,
        Big = BigEndian,
    }
}
