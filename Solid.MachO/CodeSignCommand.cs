using Solid.Common.Extensions;
using Solid.Common.IO;

namespace Solid.MachO;

/// <summary>
/// Represents a MachO code signature load command.
/// </summary>
public partial class CodeSignCommand : LoadCommand
{
    /// <summary>
    /// The codesign blob
    /// </summary>
    public CodeSignBlob Blob = new CodeSignBlob();

    /// <summary>
    /// Initializes a new instance of the <see cref="CodeSignCommand"/> class.
    /// </summary>
    public CodeSignCommand()
    {
        // Marks the command as a code signature; Blob starts as a new empty blob and no hash
        // delegates are attached.
        Header.Type = LOAD_COMMAND_TYPE.CODE_SIGNATURE;

        HeaderData = new byte[8];
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CodeSignCommand"/> class.
    /// </summary>
    /// <param name="command">The command.</param>
    public CodeSignCommand(LoadCommand command)
    {
        Copy(command);

        // Data may be null after the copy, and then Blob stays empty.
        if (Data is {} d)
            d.ReadFromArray(ReadBlob);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CodeSignCommand"/> class.
    /// </summary>
    /// <param name="GetSpecialHash">The get special hash.</param>
    /// <param name="GetCodeHashes">The get code hashes.</param>
    public CodeSignCommand(CodeSignBlob.GetSpecialHashDelegate GetSpecialHash, CodeSignBlob.GetCodeHashesDelegate GetCodeHashes)
        : this()
    {
        Blob.GetSpecialHash = GetSpecialHash;
        Blob.GetCodeHashes = GetCodeHashes;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CodeSignCommand"/> class.
    /// </summary>
    /// <param name="command">The command.</param>
    /// <param name="GetSpecialHash">The get special hash.</param>
    /// <param name="GetCodeHashes">The get code hashes.</param>
    public CodeSignCommand(LoadCommand command, CodeSignBlob.GetSpecialHashDelegate GetSpecialHash, CodeSignBlob.GetCodeHashesDelegate GetCodeHashes)
        : this(command)
    {
        // The chained constructor runs first, so the blob read from the command is parsed before
        // these delegates are attached.
        Blob.GetSpecialHash = GetSpecialHash;
        Blob.GetCodeHashes = GetCodeHashes;
    }

    /// <summary>
    /// Initializes the code hashes.
    /// </summary>
    /// <param name="codeLimit">The code limit.</param>
    public void InitializeCodeHashes(long codeLimit)
        => Blob.InitializeCodeHashes(codeLimit);

    /// <summary>
    /// Computes the verification hashes.
    /// </summary>
    /// <param name="stream">The stream.</param>
    public void ComputeVerificationHashes(Stream stream)
        => Blob.ComputeVerificationHashes(stream);

    /// <summary>
    /// Reads the specified reader.
    /// </summary>
    /// <param name="reader">The reader.</param>
    public override void ReadData(BinaryReader reader)
    {
        base.ReadData(reader);

        // Relies on base.ReadData having filled Data; the blob must be parsed before its hashes
        // can be checked below.
        Data!.ReadFromArray(ReadBlob);

        Blob.ComputeVerificationHashes(reader.BaseStream);
    }

    /// <summary>
    /// Reads the CodeSignBlob.
    /// </summary>
    /// <param name="reader">The reader.</param>
    void ReadBlob(BinaryReader reader)
        => Blob.Read(reader);

    /// <summary>
    /// Writes the CodeSignBlob.
    /// </summary>
    /// <param name="writer">The writer.</param>
    void WriteBlob(BinaryWriter writer)
        => Blob.Write(writer);

    /// <summary>
    /// Gets the size of the estimated.
    /// </summary>
    /// <value>
    /// The size of the estimated.
    /// </value>
    public uint EstimatedSize { get; private set; }

    /// <summary>
    /// Writes the data.
    /// </summary>
    /// <param name="writer">The writer.</param>
    /// <exception cref="System.IO.InvalidDataException">Code signature ({Data.Length}) exceeded estimate ({rawSize})</exception>
    public override void WriteData(BinaryWriter writer)
    {
        // Without a signer, Data is not rebuilt and base.WriteData writes it as it stands.
        if (Blob.Signer is not null)
        {
            // Hashes come from the writer's stream as it is at this point, so the signed bytes
            // must already be in it.
            Blob.ComputeSigningHashes(writer.BaseStream);


            Data = BinaryWriterExtensions.WriteToArray(WriteBlob);

            // An EstimatedSize of zero means Calculate never ran, and no limit is checked.
            if (EstimatedSize > 0 && Data.Length > EstimatedSize)
            {
                throw new InvalidDataException($"Code signature ({Data.Length}) exceeded estimate ({EstimatedSize})");
            }

            if (Data.Length < EstimatedSize)
            {
                // Pad out the signature to the estimated size
                byte[] b = new byte[(int)EstimatedSize];
                // The new array is zero-filled, so the tail past the blob stays zero, e.g. a
                // 4000-byte blob with a 4096 estimate gains 96 zero bytes.
                Data.CopyTo(b, 0);
                Data = b;
            }
        }

        base.WriteData(writer);
    }

    /// <summary>
    /// Sizes the signature by writing it to a NullStream with a placeholder signature of
    /// EstimatedSignatureSize bytes; the result becomes the ceiling WriteData enforces.
    /// </summary>
    public uint Calculate()
    {
        // Add size estimate to the signature
        Blob.GetSignatureBlob()!.Data = new byte[CodeSignBlob.EstimatedSignatureSize];

        // Generate the blobs to determine the size
        Blob.GenerateBlobs();

        using NullStream nullStream = new NullStream();
        using BinaryWriter nullWriter = new BinaryWriter(nullStream);
        {
            Blob.WriteBase(nullWriter);

            // The stream's length is the byte count written, since the bytes themselves are
            // discarded.
            EstimatedSize = (uint)nullStream.Length;

            return EstimatedSize;
        }
    }
}
