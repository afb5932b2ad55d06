/*
 * Builds one VCDIFF delta window from a sequence of Add, Copy and Run calls and writes it to a
 * stream. Each call appends an opcode to the instruction section, literal bytes to the data
 * section and, for Copy, an encoded address to the address section, with an AddressCache choosing
 * the address mode. Reset must precede a run of calls and Output finishes it. When rebase offsets
 * were given and a source copy was made, Output first re-encodes the window against a smaller
 * source slice through a second writer. Copy offsets below dictionarySize refer to the source;
 * offsets at or above it refer to earlier target bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Solid.VCDiff;

public class CodeTableWriter
{
    public const byte VcdSource = 0x01;
    public const byte VcdTarget = 0x02;
    public const byte VcdChecksum = 0x04;
    public const byte VcdiffVcWindowOffset = 0x8;
    public int RebaseOffset { get; private set; }
    public int RebaseSize { get; private set; }
    public bool SourceWindowRequired { get; private set; }

    private readonly CodeTable codeTable = CodeTable.Default;
    private AddressCache cache;
    private readonly MemoryStream instructionsStream = new MemoryStream();
    private readonly MemoryStream addressesStream = new MemoryStream();
    private readonly MemoryStream dataStream = new MemoryStream();
    private int dictionarySize;
    private InstructionMap? instructionMap;
    /// <summary>
    /// Position of the last opcode that still holds a single instruction and can absorb the next
    /// one, or -1.
    /// </summary>
    private int lastOpCodeIndex = -1;
    private int targetSize;

    // for rebase calculation
    private int sourceWindowLowOffset = int.MaxValue;
    /// <summary>
    /// Together with the low offset, this tracks the inclusive range of source bytes copied;
    /// MaxValue and 0 mean no source copy yet.
    /// </summary>
    private int sourceWindowHighOffset = 0;
    private readonly short maxMode = AddressCache.DefaultLastMode;
    private Stream outputStream;
    /// <summary>
    /// Candidate start positions for the rebased source slice; Reset sorts them.
    /// </summary>
    private List<int>? rebaseOffsets;
    private CodeTableWriter? rebaseWriter;

    public CodeTableWriter(Stream outputStream)
    {
        cache = new AddressCache();
        maxMode = AddressCache.DefaultLastMode;
        this.outputStream = outputStream;
    }
    private CodeTableWriter()
    {
        
    }

    /// <summary>
    /// Must be called before each window. The address cache is recreated with the same sizes, so
    /// encoding starts from the empty state a decoder also starts from.
    /// </summary>
    public void Reset(int dictionarySize, List<int>? rebaseOffsets = null)
    {
        this.dictionarySize = dictionarySize;
        RebaseOffset = 0;
        RebaseSize = 0;
        this.rebaseOffsets = rebaseOffsets;
        this.rebaseOffsets?.Sort();
        if (cache is not null)
        {
            cache.Dispose();
            cache = new AddressCache(cache.NearSize, cache.SameSize);
        }
        else
        {
            cache = new AddressCache();
        }
        // The prebuilt map is reused for the default table; for any other table one is derived,
        // limited to maxMode.
        instructionMap = codeTable == CodeTable.Default
            ? InstructionMap.Default
            : new InstructionMap(codeTable, maxMode);
        sourceWindowLowOffset = int.MaxValue;
        sourceWindowHighOffset = 0;
        SourceWindowRequired = false;
        targetSize = 0;
        lastOpCodeIndex = -1;

        // Reset only rewinds the three streams; Output trims them to these positions, dropping
        // bytes left over from an earlier window.
        dataStream.Position = 0;
        instructionsStream.Position = 0;
        addressesStream.Position = 0;
    }

    private void EncodeOperation(Operation op, int size)
    {
        EncodeOperation(op, size, 0);
    }

    private void EncodeOperation(Operation op, int size, short mode)
    {
        // GetBuffer exposes the stream's backing array so an opcode written earlier can be
        // rewritten in place.
        var buffer = instructionsStream.GetBuffer(); // Don't use bytes
        // Merging with the pending opcode is tried first, preferring a pair entry with this exact
        // size and then one with a separately sent size. Merging clears lastOpCodeIndex, so an
        // opcode never holds more than two instructions.
        if (lastOpCodeIndex >= 0)
        {
            var lastOpCode = buffer[lastOpCodeIndex];
            if (size <= 255)
            {
                var secondOpCode = instructionMap!.FindSecondOpCode(lastOpCode, op, (short) size, mode);
                if (secondOpCode != -1)
                {
                    buffer[lastOpCodeIndex] = (byte) secondOpCode;
                    lastOpCodeIndex = -1;
                    return;
                }
            }
            var secondOpCodeVarSize = instructionMap!.FindSecondOpCode(lastOpCode, op, 0, mode);
            if (secondOpCodeVarSize != -1)
            {
                buffer[lastOpCodeIndex] = (byte) secondOpCodeVarSize;
                lastOpCodeIndex = -1;
                // This varint goes after any size already written for the first instruction, the
                // order a decoder reads them in.
                instructionsStream.Write(VarInt.ToVarInt(size), 0, VarInt.VarIntLength(size));
                return;
            }
        }
        // Sizes above 255 cannot appear in a table entry, so they always take the form with size 0
        // and a varint.
        if (size <= 255)
        {
            var firstOpCode = instructionMap!.FindFirstOpCode(op, (short) size, mode);
            if (firstOpCode != -1)
            {
                instructionsStream.WriteByte((byte) firstOpCode);
                lastOpCodeIndex = (int) instructionsStream.Position - 1;
                return;
            }
        }
        var firstOpCodeVarSize = instructionMap!.FindFirstOpCode(op, 0, mode);
        if (firstOpCodeVarSize == -1)
        {
            throw new KeyNotFoundException($"No matching opcound found ({op}) ({size}) ({mode})");
        }
        instructionsStream.WriteByte((byte) firstOpCodeVarSize);
        lastOpCodeIndex = (int) instructionsStream.Position - 1;
        instructionsStream.Write(VarInt.ToVarInt(size), 0, VarInt.VarIntLength(size));
    }

    public void Add(byte[] data, int offset, int size)
    {
        EncodeOperation(Operation.ADD, size);
        dataStream.Write(data, offset, size);
        targetSize += size;
    }

    public void Copy(int offset, int size)
    {
        // Set bit for this window when we write out window header.
        if ((offset + size) <= dictionarySize)
        {
            // Only copies lying wholly inside the source mark the window as needing it and widen
            // the copied range. Example: copies at 100 of size 50 and at 300 of size 20 give the
            // range 100 to 319.
            SourceWindowRequired = true;
            if (offset < sourceWindowLowOffset)
            {
                sourceWindowLowOffset = offset;
            }
            if (((offset + size) - 1) > sourceWindowHighOffset)
            {
                sourceWindowHighOffset = (offset + size) - 1;
            }
        }
        // The current position is dictionarySize + targetSize, the address where the copied bytes
        // will begin.
        var mode = cache.Encode(offset, dictionarySize + targetSize, out var encoded);
        EncodeOperation(Operation.COPY, size, mode);
        if (cache.WriteAddressAsVarIntForMode(mode))
        {
            var b = VarInt.ToVarInt(encoded);
            addressesStream.Write(b, 0, b.Length);
        }
        else
        {
            // Same modes carry one byte selecting a slot in the cache.
            addressesStream.WriteByte((byte)encoded);
        }
        targetSize += size;
    }

    public void Run(int size, byte runByte)
    {
        EncodeOperation(Operation.RUN, size);
        // A run stores its byte once in the data section regardless of size.
        dataStream.WriteByte(runByte);
        targetSize += size;
    }

    /// <summary>
    /// Encoded length of the delta after its own length field: target size varint, one indicator
    /// byte, three section length varints, then the sections.
    /// </summary>
    private int DeltaLength => 
        VarInt.VarIntLength(targetSize) + 
        1 + 
        VarInt.VarIntLength(dataStream.Length) + 
        VarInt.VarIntLength(instructionsStream.Length) + 
        VarInt.VarIntLength(addressesStream.Length) + 
        (int) dataStream.Length + 
        (int) instructionsStream.Length + 
        (int) addressesStream.Length;

    public long Output()
    {
        // Trimming to the write position discards bytes from an earlier, longer window, since
        // Reset only rewinds.
        instructionsStream.SetLength(instructionsStream.Position);
        dataStream.SetLength(dataStream.Position);
        addressesStream.SetLength(addressesStream.Position);
        // The rebased writer writes to the same output stream, and its result is returned instead.
        if (rebaseOffsets is not null && SourceWindowRequired)
        {
            return Rebase().Output();
        }
        // Header order: window indicator, source size, delta length, target size, a zero delta
        // indicator and the three section lengths, followed by data, instructions and addresses;
        // Decoder reads in the same order.
        byte indicator = 0;
        if (SourceWindowRequired)
        {
            indicator |= VcdSource;
        }
        outputStream.WriteByte(indicator);
        outputStream.Write(VarInt.ToVarInt(dictionarySize), 0, VarInt.VarIntLength(dictionarySize));
        outputStream.Write(VarInt.ToVarInt(DeltaLength), 0, VarInt.VarIntLength(DeltaLength));
        outputStream.Write(VarInt.ToVarInt(targetSize), 0, VarInt.VarIntLength(targetSize));
        outputStream.WriteByte(0);
        outputStream.Write(VarInt.ToVarInt(dataStream.Length), 0, VarInt.VarIntLength(dataStream.Length));
        outputStream.Write(VarInt.ToVarInt(instructionsStream.Length), 0, VarInt.VarIntLength(instructionsStream.Length));
        outputStream.Write(VarInt.ToVarInt(addressesStream.Length), 0, VarInt.VarIntLength(addressesStream.Length));
        if (dataStream.Length > 0L)
        {
            outputStream.Write(dataStream.GetBuffer(), 0, (int)dataStream.Length);
        }
        if (instructionsStream.Length > 0L)
        {
            outputStream.Write(instructionsStream.GetBuffer(), 0, (int)instructionsStream.Length);
        }
        if (addressesStream.Length > 0L)
        {
            outputStream.Write(addressesStream.GetBuffer(), 0, (int)addressesStream.Length);
        }
        // Returns the target length so the caller can compare it with its input.
        return targetSize;
    }

    /// <summary>
    /// Returns the entry just before the first entry greater than offset, or the last entry when
    /// none is greater; the list must be sorted and non-empty. Example: {0, 4096, 8192} and 5000
    /// give 4096.
    /// </summary>
    public int RebaseOffsetNearestLeft(int offset)
    {
        for (int i = 0; i < rebaseOffsets!.Count; i++)
        {
            if (rebaseOffsets[i] > offset)
            {
                return rebaseOffsets[Math.Max(i - 1, 0)];
            }
        }
        return rebaseOffsets[^1];
    }
    /// <summary>
    /// Returns the last entry not greater than offset, or the first entry when all are greater.
    /// </summary>
    public int RebaseOffsetNearestRight(int offset)
    {
        for (int i = rebaseOffsets!.Count - 1; i >= 0; i--)
        {
            if (rebaseOffsets[i] <= offset)
            {
                return rebaseOffsets[Math.Min(i, rebaseOffsets.Count - 1)];
            }
        }
        return rebaseOffsets![0];
    }

    /// <summary>
    /// Replays this window's instructions and sends each one to a second writer whose source is the
    /// slice starting at RebaseOffset. COPY addresses are decoded with a fresh cache over the
    /// written address bytes, which repeats the encoder's cache updates. Example: low 5000, high
    /// 6000 and offsets {0, 4096, 8192} give RebaseOffset 4096 and RebaseSize 1905.
    /// </summary>
    private CodeTableWriter Rebase()
    {
        var targetOffset = 0;
        rebaseWriter ??= new CodeTableWriter();
        RebaseOffset = RebaseOffsetNearestLeft(sourceWindowLowOffset);
        RebaseSize = (sourceWindowHighOffset - RebaseOffset) + 1;
        // The second writer is reset without rebase offsets, so its own Output writes directly.
        rebaseWriter.Reset(RebaseSize);
        rebaseWriter.outputStream = outputStream;

        var rebaseCache = new AddressCache(cache.NearSize, cache.SameSize);
        rebaseCache.Reset(addressesStream.GetBuffer(), (int)addressesStream.Length);
        dataStream.Position = 0;
        instructionsStream.Position = 0;
        while (true)
        {
            var i = instructionsStream.ReadByte();
            if (i == -1)
            {
                break;
            }
            var op = (short) i;
            for (var j = 0; j < 2; j++)
            {
                var inst = codeTable.Get(op, j);
                int size = inst.Size;
                // Table size 0 means a varint size follows in the instruction stream, except for
                // operation value 0.
                if (size == 0 && inst.Op != 0)
                {
                    size = VarInt.ReadVarInt32(instructionsStream);
                }
                switch (inst.Op)
                {
                    case Operation.NO_OP:
                        break;
                    case Operation.ADD:
                        var data = new byte[size];
                        dataStream.Read(data, 0, size);
                        rebaseWriter.Add(data, 0, size);
                        targetOffset += size;
                        break;

                    case Operation.COPY:
                        var addr = rebaseCache.Decode(dictionarySize + targetOffset, inst.Mode);
                        // Source copies shift down by RebaseOffset; target copies keep their place
                        // in the target but follow the smaller source size.
                        if (addr < dictionarySize)
                        {
                            rebaseWriter.Copy((int)addr - RebaseOffset, size);
                        }
                        else
                        {
                            rebaseWriter.Copy((int) (addr - dictionarySize) + rebaseWriter.dictionarySize, size);
                        }
                        targetOffset += size;
                        break;

                    case Operation.RUN:
                        rebaseWriter.Run(size, (byte) dataStream.ReadByte());
                        targetOffset += size;
                        break;

                    default:
                        throw new InvalidDataException("Invalid instruction type");
                }
            }
        }
        return rebaseWriter;
    }
}
