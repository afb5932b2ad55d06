using Org.BouncyCastle.Asn1;
using Solid.Common.Extensions;
using Solid.Common.IO;
using System.Diagnostics;

namespace Solid.MachO;

/// <summary>
/// Represents an entitlement blob
/// </summary>
public class EntitlementBlob : Blob
{
    public Plist? Plist;

    public bool IsDerEncoding => Magic == (uint)CODE_SIGNATURE_MAGIC.CSMAGIC_EMBEDDED_DER_ENTITLEMENTS;

    /// <summary>
    /// Initializes a new instance of the <see cref="EntitlementBlob"/> class.
    /// </summary>
    public EntitlementBlob()
    {
        Magic = (uint)CODE_SIGNATURE_MAGIC.CSMAGIC_EMBEDDED_ENTITLEMENTS;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EntitlementBlob"/> class.
    /// </summary>
    public EntitlementBlob(bool derEncoding = false)
    {
        Magic = derEncoding ? (uint)CODE_SIGNATURE_MAGIC.CSMAGIC_EMBEDDED_DER_ENTITLEMENTS : (uint)CODE_SIGNATURE_MAGIC.CSMAGIC_EMBEDDED_ENTITLEMENTS;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EntitlementBlob"/> class.
    /// </summary>
    /// <param name="b">The blob.</param>
    public EntitlementBlob(Blob b) : base(b)
    {
        Copy(b);

        // Read the embedded Entitlements DER-data
        if (Data is {} d)
            d.ReadFromArray(ReadData);
    }

    public EntitlementBlob(byte[] data, bool derEncoding = false)
        : this(derEncoding)
    {
        LoadXml(data);
    }

    public void LoadXml(byte[] data)
    {
        Plist = new Plist(data);

        if (IsDerEncoding)
        {
            Plist.Format = PlistFormat.Der;
            Plist.EncodingFlags = PlistEncodingFlags.RootDerSequence;
        }
    }
    /// <summary>
    /// Reads the specified reader.
    /// </summary>
    /// <param name="reader">The reader.</param>
    public override void Read(BinaryReader reader)
    {
        base.Read(reader);

        Data!.ReadFromArray(ReadData);
    }

    /// <summary>
    /// Reads the data.
    /// </summary>
    /// <param name="reader">The reader.</param>
    public void ReadData(MemoryStream reader)
    {
        if (!IsDerEncoding)
        {
            Plist = new Plist(reader);
        }
        else
        {
            var asnIn = new Asn1InputStream(reader);

            var wrapper = asnIn.ReadObject();

            // Remove base object if tagged
            if (wrapper is Asn1TaggedObject wrapperTag && wrapperTag.TagClass == (int)TAG_CLASS.APPLICATION)
                wrapper = (Asn1Object)wrapperTag.GetBaseObject();

            // The base object of the tag is a sequence
            if (wrapper is Asn1Sequence wrapperSequence)
            {
                wrapper = wrapperSequence[1] as Asn1Object;

                // Sub object is tagged as a sequence of explicit object type
                if (wrapper is Asn1TaggedObject wrapperObjectTag && wrapperObjectTag.TagClass == (int)TAG_CLASS.CONTEXT_SPECIFIC)
                    wrapper = Asn1Sequence.GetInstance(wrapperObjectTag, false);
            }

            if (wrapper is Asn1Sequence objSeq)
            {
                Plist = new Plist(objSeq.GetDerEncoded(), format: PlistFormat.Der, flags: PlistEncodingFlags.RootDerSequence);
            }
        }
    }

    /// <summary>
    /// Writes the data.
    /// </summary>
    /// <param name="writer">The writer.</param>
    public void WriteData(MemoryStream writer)
    {
        if (!IsDerEncoding)
        {
            Plist!.Save(writer);
            return;
        }

        // First write the plist to DER format
        using MemoryStream bufferStream = new MemoryStream();
        Plist!.Save(bufferStream);

        bufferStream.Seek(0, SeekOrigin.Begin);
        DerTaggedObject objPart = new DerTaggedObject(false, (int)TAG_CLASS.CONTEXT_SPECIFIC,
            (int)DER_TAGS.SEQUENCE, Asn1Object.FromByteArray(bufferStream.ToArray()));

        var vector = new Asn1EncodableVector()
        {
            new DerInteger(1),
            objPart
        };

        var wrapper = new DerTaggedObject(false, (int)TAG_CLASS.APPLICATION, (int)DER_TAGS.SEQUENCE, new DerSequence(vector));

        writer.Write(wrapper.GetDerEncoded());
    }

    /// <summary>
    /// Writes the specified writer.
    /// </summary>
    /// <param name="writer">The writer.</param>
    public override void Write(BinaryWriter writer)
    {
        // Do this up front so we can estimate properly using the utility
        Data = Solid.Common.IO.StreamExtensions.WriteToArray(WriteData);

        base.Write(writer);
    }

    public void Print()
    {
        Trace.WriteLine($"Entitlements{(IsDerEncoding ? " (DER)" : "")}");

        Trace.Indent();
        Plist?.Print();
        Trace.Unindent();
    }
}
