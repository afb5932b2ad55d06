/*
 * Holds the allocation bitmap as a BitArray: Read loads every byte of the reader's stream,
 * SetBlocksUsed marks block ranges, and Write serialises the bits through ToReverseBytes.
 */
using System.Collections;
using System.IO;
using Solid.Common.Extensions;

namespace Solid.DMG
{
    /// <summary>
    /// Allocation (Blocks) File
    ///
    /// Bits represent presence of each allocation block (inverted)
    /// </summary>
    public class AllocationFile
    {

        public BitArray Map;

        public AllocationFile()
        {
            Map = new BitArray(new byte[1]);
        }

        public void Read (BinaryReader Reader)
        {
            Map = new BitArray(Reader.ReadBytes((int) Reader.BaseStream.Length));
        }

        public void Write (BinaryWriter Writer)
        {
            Writer.Write(Map.ToReverseBytes());
        }

        /// <summary>
        /// Grows the map to EndBlock + 1 bits but marks only StartBlock through EndBlock - 1. For
        /// example, (0, 4) sets bits 0 to 3.
        /// </summary>
        public void SetBlocksUsed (int StartBlock, int EndBlock)
        {
            if (Map.Length < EndBlock + 1)
            {
                Map.Length = EndBlock + 1;
            }

            for (var i = StartBlock; i < EndBlock; i++)
            {
                Map.Set(i, true);
            }
        }

        public void Print (int Width)
        {
            Map.Print(Width, 40);
        }
    }
}
