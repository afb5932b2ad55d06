/*
 * Holds immutable metadata about one location: length, optional modification time, optional
 * attribute flags and link text. It renders that metadata as a short attribute string or as an
 * ordered dictionary for reporting.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Solid.Common.IO;

namespace Solid.Common.Uris;

public class UriInfo
{
    private readonly AttributeFlag? attributes;
    private readonly long length;
    private readonly long? modifiedTime;
    private readonly Uri location;

    public UriInfo(Uri location, long length, double? modifiedTime, AttributeFlag? attributes, string? link)
    {
        this.location = location;
        this.length = length;
        // The double is truncated toward zero, e.g. 12.7 becomes 12.
        this.modifiedTime = (long?)modifiedTime;
        this.attributes = attributes;
        Link = link;
    }

    public Uri Location => location;
    public long Length => length;
    public AttributeFlag? Attributes => attributes;
    public long? ModifiedTime => modifiedTime;
    public string? Link { get; }

    public string AttributesString
    {
        get
        {
            if (!Attributes.HasValue)
                return string.Empty;

            // Letters appear in the fixed order d, h, l, r, x, so a read-only symbolic-link
            // directory gives "dlr", and no flags give an empty string.
            var sb = new StringBuilder();

            if (Attributes.Value.HasFlag(AttributeFlag.Directory)) sb.Append('d');
            if (Attributes.Value.HasFlag(AttributeFlag.Hidden)) sb.Append('h');
            if (Attributes.Value.HasFlag(AttributeFlag.SymLink)) sb.Append('l');
            if (Attributes.Value.HasFlag(AttributeFlag.ReadOnly)) sb.Append('r');
            if (Attributes.Value.HasFlag(AttributeFlag.Executable)) sb.Append('x');

            return sb.ToString();
        }
    }

    public IDictionary<string, object?> ToDictionary()
    {
        var info = new OrderedDictionary<string, object?>
        {
            { "Location", Location },
            { "Length", Length },
            { "Attributes", AttributesString }
        };

        // ModifiedTime is added only when known, and Link only for symbolic links, even if its
        // value is null.
        if (ModifiedTime.HasValue)
            info.Add("ModifiedTime", ModifiedTime);

        if (Attributes.HasValue && Attributes.Value.HasFlag(AttributeFlag.SymLink))
            info.Add("Link", Link);

        return info;
    }
}
