using System;
using System.Collections.Generic;
using System.IO;

namespace Solid.Common.Uris;

// PLACEHOLDER until issue 6: s3:// locations are not supported yet.
internal static class UriS3
{
    internal static void List(Uri location, List<UriInfo> uris, Uri? startAfter, int limit) => throw new NotSupportedException($"Unsupported scheme ({location.Scheme})");

    internal static UriInfo Info(Uri location, bool allowDirectory) => throw new NotSupportedException($"Unsupported scheme ({location.Scheme})");

    internal static UriStream ToReadableStream(Uri location, long startPosition) => throw new NotSupportedException($"Unsupported scheme ({location.Scheme})");

    internal static void Save(Uri location, Stream inputStream) => throw new NotSupportedException($"Unsupported scheme ({location.Scheme})");

    internal static void Delete(Uri location) => throw new NotSupportedException($"Unsupported scheme ({location.Scheme})");
}
