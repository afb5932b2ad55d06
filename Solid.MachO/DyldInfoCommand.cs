/*
 * Wraps a dyld info load command. The header is parsed into a big-endian DYLD_INFO structure whose
 * five offset and size pairs locate the rebase, bind, weak bind, lazy bind and export data.
 * ReadData copies that data out as raw bytes, and WriteData puts it back at the same offsets. The
 * constructor or Read must parse the header before ReadData runs.
 */
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.IO;

namespace Solid.MachO
{
    public class DyldInfoCommand : LoadCommand
    {
        /// <summary>
        /// Parsed header. Write re-encodes it into HeaderData, so edits to its offsets or sizes
        /// change both the written header and where WriteData places each section.
        /// </summary>
        DYLD_INFO dyldInfo;

        /// <summary>
        /// Each array stays null unless its offset and size were both nonzero when ReadData ran. It
        /// may be shorter than its size if the stream ended early.
        /// </summary>
        byte[] rebaseData;
        byte[] bindData;
        byte[] weakBindData;
        byte[] lazyBindData;
        byte[] exportData;

        public DyldInfoCommand(LoadCommand command)
        {
            Copy(command);

            // Read the command header
            HeaderData.ReadFromArray(ReadHeader);
        }

        /// <summary>
        /// Re-parses the header after the base read, so dyldInfo matches the HeaderData just
        /// loaded.
        /// </summary>
        public override void Read(BinaryReader reader)
        {
            base.Read(reader);

            // Read the command header
            HeaderData.ReadFromArray(ReadHeader);
        }

        /// <summary>
        /// Sizes here are byte counts and offsets are measured from the start of the stream. The
        /// reader is returned to its starting position so load command parsing continues in
        /// sequence.
        /// </summary>
        public override void ReadData(BinaryReader reader)
        {
            // Read started at the end of the structure, we need to start at the beginning of the data
            long pos = reader.BaseStream.Position;
            
            if (dyldInfo.RebaseOffset > 0 && dyldInfo.RebaseSize > 0)
            {
                reader.Seek(dyldInfo.RebaseOffset, SeekOrigin.Begin);
                rebaseData = reader.ReadBytes(GetReadLength(reader, (long)dyldInfo.RebaseSize));
            }
            if (dyldInfo.BindOffset > 0 && dyldInfo.BindSize > 0)
            {
                reader.Seek(dyldInfo.BindOffset, SeekOrigin.Begin);
                bindData = reader.ReadBytes(GetReadLength(reader, (long)dyldInfo.BindSize));
            }
            if (dyldInfo.WeakBindOffset > 0 && dyldInfo.WeakBindSize > 0)
            {
                reader.Seek(dyldInfo.WeakBindOffset, SeekOrigin.Begin);
                weakBindData = reader.ReadBytes(GetReadLength(reader, (long)dyldInfo.WeakBindSize));
            }
            if (dyldInfo.LazyBindOffset > 0 && dyldInfo.LazyBindSize > 0)
            {
                reader.Seek(dyldInfo.LazyBindOffset, SeekOrigin.Begin);
                lazyBindData = reader.ReadBytes(GetReadLength(reader, (long)dyldInfo.LazyBindSize));
            }
            if (dyldInfo.ExportOffset > 0 && dyldInfo.ExportSize > 0)
            {
                reader.Seek(dyldInfo.ExportOffset, SeekOrigin.Begin);
                exportData = reader.ReadBytes(GetReadLength(reader, (long)dyldInfo.ExportSize));
            }

            // Seek to where we started
            reader.Seek(pos, SeekOrigin.Begin);
        }

        /// <summary>
        /// Clamps a requested length to the bytes left in the stream and to the largest array size,
        /// which keeps the int cast in range. A position past the end gives a length of 0.
        /// </summary>
        private static int GetReadLength(BinaryReader reader, long size)
        {
            long remaining = Math.Max(0, reader.BaseStream.Length - reader.BaseStream.Position);
            return (int)Math.Min(Math.Min(size, remaining), Array.MaxLength);
        }
                
        private void ReadHeader(BinaryReader reader) =>
            dyldInfo = reader.ReadStruct<DYLD_INFO>(Endianness.Big);

        private void WriteHeader(BinaryWriter writer) =>
            writer.WriteStruct(dyldInfo, Endianness.Big);

        /// <summary>
        /// Rebuilds HeaderData from dyldInfo first, so the base write emits the current header.
        /// </summary>
        public override void Write(BinaryWriter writer)
        {
            HeaderData = BinaryWriterExtensions.WriteToArray(WriteHeader);

            base.Write(writer);
        }

        /// <summary>
        /// Writes each saved section at its absolute offset under the same nonzero test as
        /// ReadData. The writer is left after the last section written.
        /// </summary>
        public override void WriteData(BinaryWriter writer)
        {
            if (dyldInfo.RebaseOffset > 0 && dyldInfo.RebaseSize > 0)
            {
                writer.Seek(dyldInfo.RebaseOffset, SeekOrigin.Begin);
                writer.Write(rebaseData);
            }

            if (dyldInfo.BindOffset > 0 && dyldInfo.BindSize > 0)
            {
                writer.Seek(dyldInfo.BindOffset, SeekOrigin.Begin);
                writer.Write(bindData);
            }

            if (dyldInfo.WeakBindOffset > 0 && dyldInfo.WeakBindSize > 0)
            {
                writer.Seek(dyldInfo.WeakBindOffset, SeekOrigin.Begin);
                writer.Write(weakBindData);
            }

            if (dyldInfo.LazyBindOffset > 0 && dyldInfo.LazyBindSize > 0)
            {
                writer.Seek(dyldInfo.LazyBindOffset, SeekOrigin.Begin);
                writer.Write(lazyBindData);
            }

            if (dyldInfo.ExportOffset > 0 && dyldInfo.ExportSize > 0)
            {
                writer.Seek(dyldInfo.ExportOffset, SeekOrigin.Begin);
                writer.Write(exportData);
            }            
        }

        /// <summary>
        /// Prints the parsed header fields, not the section bytes.
        /// </summary>
        public override void Print() =>
            StructurePrinter.Print(dyldInfo);
    }
}
