/*
 * Decodes one delta window in the layout that CodeTableWriter.Output writes. Reset parses the
 * header, checks the section lengths against the bytes present, copies the data and instruction
 * sections, and hands the address section to a fresh AddressCache. Decode then interprets the
 * instructions against a source buffer to produce the target. Reset must be called before each
 * Decode, since decoding consumes the cache's address bytes and state.
 */
using System.IO;
using Solid.Common.Extensions;

namespace Solid.VCDiff;

public class Decoder
{
    /// <summary>
    /// Size of the source segment from the header; copy addresses below it read from the source.
    /// </summary>
    public int DictionarySize;
    private byte[]? instructions;
    private byte[]? data;
    private readonly CodeTable codeTable = CodeTable.Default;
    private AddressCache addrCache = new AddressCache();

    public Decoder()
    {
        codeTable = CodeTable.Default;
    }
    public int TargetSize { get; private set; }

    public void Reset(byte[] deltaData)
    {
        if (addrCache is not null)
        {
            addrCache.Dispose();
            addrCache = new AddressCache(addrCache.NearSize, addrCache.SameSize);
        }
        else
        {
            addrCache = new AddressCache();
        }
        using var stream = new MemoryStream(deltaData);
        // Window indicator byte.
        stream.ReadByte(); // Not used
        DictionarySize = VarInt.ReadVarInt32(stream);
        VarInt.ReadVarInt32(stream); // not used
        TargetSize = VarInt.ReadVarInt32(stream);
        // Delta indicator byte, also skipped.
        stream.ReadByte();
        var dataLength = VarInt.ReadVarInt32(stream);
        var instructionsLength = VarInt.ReadVarInt32(stream);
        var addressesLength = VarInt.ReadVarInt32(stream);
        if (DictionarySize < 0 || TargetSize < 0)
        {
            throw new InvalidDataException("Corrupt window header");
        }
        // The sum is computed as long so three large lengths cannot overflow before being compared
        // with the bytes remaining.
        if (dataLength < 0 || instructionsLength < 0 || addressesLength < 0 ||
            (long)dataLength + instructionsLength + addressesLength > stream.Length - stream.Position)
        {
            throw new InvalidDataException("Corrupt section lengths");
        }
        data = new byte[dataLength];
        if (dataLength > 0 && stream.Read(data, 0, dataLength) != dataLength)
        {
            throw new InvalidDataException("Corrupt data length");
        }
        instructions = new byte[instructionsLength];
        if (instructionsLength > 0 && stream.Read(instructions, 0, instructionsLength) != instructionsLength)
        {
            throw new InvalidDataException("Corrupt instructions length");
        }
        var addresses = new byte[addressesLength];
        if (addressesLength > 0 && stream.Read(addresses, 0, addressesLength) != addressesLength)
        {
            throw new InvalidDataException("Corrupt address length");
        }
        addrCache.Reset(addresses);
    }

    /// <summary>
    /// Target-side copy addresses are used as absolute positions in targetStream, so the stream
    /// must start empty at position 0.
    /// </summary>
    public void Decode(byte[] sourceData, MemoryStream targetStream)
    {
        using var sourceStream = new MemoryStream(sourceData);
        using var instructionsStream = new MemoryStream(instructions!);
        using var dataStream = new MemoryStream(data!);
        var targetOffset = 0;
        while (true)
        {
            var instructionByte = instructionsStream.ReadByte();
            if (instructionByte == -1)
            {
                return;
            }
            var op = (short) instructionByte;
            for (var j = 0; j < 2; j++)
            {
                var inst = codeTable.Get(op, j);
                int size = inst.Size;
                // A table size of 0 is read as a varint that follows, except for operation value
                // 0.
                if (size == 0 && inst.Op != 0)
                {
                    size = VarInt.ReadVarInt32(instructionsStream);
                }
                // Each instruction must fit in the target size the header declared, which also
                // bounds the buffers allocated below.
                if (size < 0 || size > TargetSize - targetOffset)
                {
                    throw new InvalidDataException("Instruction size exceeds target size");
                }
                
                switch (inst.Op)
                {
                    case Operation.NO_OP:
                        break;

                    case Operation.ADD:
                        var data = new byte[size];
                        if (dataStream.Read(data, 0, size) != size)
                        {
                            throw new InvalidDataException("Unexpected end of add data");
                        }
                        targetStream.Write(data, 0, size);
                        targetOffset += size;
                        break;

                    case Operation.COPY:
                        // here is DictionarySize + targetOffset, the same value the encoder used,
                        // which keeps both caches in step.
                        var addr = addrCache.Decode(DictionarySize + targetOffset, inst.Mode);
                        if (addr < DictionarySize)
                        {
                            if (addr + size > sourceData.Length)
                            {
                                throw new InvalidDataException("Copy exceeds source data");
                            }
                            var dataSource = new byte[size];
                            sourceStream.Seek(addr, SeekOrigin.Begin);
                            sourceStream.Read(dataSource, 0, size);
                            targetStream.Write(dataSource, 0, size);
                        }
                        else
                        {
                            addr -= DictionarySize;
                            // Example: with target "ab" so far, a copy from target address 0 of
                            // size 4 reads positions 0 to 3 while writing 2 to 5, giving "ababab"
                            // because positions 2 and 3 are read after being written.
                            var sourcePosition = targetStream.Position;
                            // the copied range may overlap the bytes it produces (RFC 3284 5.3): copy byte by byte
                            for (var i = 0; i < size; i++)
                            {
                                targetStream.Seek(addr + i, SeekOrigin.Begin);
                                var b = targetStream.ReadByte();
                                targetStream.Seek(sourcePosition + i, SeekOrigin.Begin);
                                targetStream.WriteByte((byte) b);
                            }
                        }
                        targetOffset += size;
                        break;

                    case Operation.RUN:
                        var dataRun = new byte[size];
                        // A run consumes one data byte and repeats it size times.
                        var runByte = dataStream.ReadByte();
                        if (runByte < 0)
                        {
                            throw new InvalidDataException("Unexpected end of run data");
                        }
                        for (var i = 0; i < size; ++i)
                        {
                            dataRun[i] = (byte) runByte;
                        }
                        targetStream.Write(dataRun, 0, size);
                        targetOffset += size;
                        break;

                    default:
                        throw new InvalidDataException("Invalid instruction type");
                }
            }
        }
    }

    public byte[] Decode(byte[] sourceData)
    {
        // Capacity starts at TargetSize and the stream starts empty, as the other overload
        // requires.
        using var stream = new MemoryStream(TargetSize);
        Decode(sourceData, stream);
        return stream.ToArray();
    }
}
