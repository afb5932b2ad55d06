/*
 * Holds a Finder icon-view setting: the icon size, the keep-arranged order and the label position,
 * which default to 48, None and Bottom. Read takes a big-endian 16-bit size and then two 4-byte
 * UTF-8 codes, mapping each code to its enum by description string. Write emits the same three
 * fields in the same order.
 */
using Solid.Common.Extensions;
using System.IO;

namespace Solid.DMG
{
  public class FinderIconViewOptions
  {
    public ushort Size;
    public FinderKeepArrangedBy KeepArrangedBy;
    public FinderIconLabelPosition LabelPosition;

    public FinderIconViewOptions() : base()
    {
      Size = 48;
      KeepArrangedBy = FinderKeepArrangedBy.None;
      LabelPosition = FinderIconLabelPosition.Bottom;
    }

    public FinderIconViewOptions(BinaryReader Reader) : this()
    {
      Read(Reader);
    }

    public void Read(BinaryReader Reader)
    {
      Size = Reader.ReadUInt16BE();
      var KeepArrangedByString = Reader.ReadStringUTF8(4);
      KeepArrangedBy = Reflection.FromDescriptionString<FinderKeepArrangedBy>(KeepArrangedByString);
      var LabelPositionString = Reader.ReadStringUTF8(4);
      LabelPosition = Reflection.FromDescriptionString<FinderIconLabelPosition>(LabelPositionString);
    }

    public void Write(BinaryWriter Writer)
    {
      Writer.WriteUInt16BE(Size);
      var KeepArrangedByString = KeepArrangedBy.ToDescriptionString();
      Writer.WriteStringUTF8(KeepArrangedByString);
      var LabelPositionString = LabelPosition.ToDescriptionString();
      Writer.WriteStringUTF8(LabelPositionString);
    }

    public override string ToString()
    {
      // Joins the size and the two enum description strings with commas, using the same text codes
      // that Write emits.
      return string.Format("{0},{1},{2}", Size, KeepArrangedBy.ToDescriptionString(), LabelPosition.ToDescriptionString());
    }
  }
}
