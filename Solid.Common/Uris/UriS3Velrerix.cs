using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Xml.Linq;
using Solid.Common.Axis;
using Solid.Common.Extensions;
using Solid.Common.IO;

namespace Solid.Common.Uris;

// velrerix+s3://<bucket>/<key> through the presigned URLs of the Axis entitlement/publish endpoint (AxisClient).
internal static class UriS3Velrerix
{
    /// <summary>
    /// Runs the request and maps only an HttpResponseFailureException with status 404 to
    /// FileNotFoundException; any other exception passes through unchanged.
    /// </summary>
    private static T NotFound<T>(Uri location, Func<T> request)
    {
        try
        {
            return request();
        }
        catch (HttpResponseFailureException ex) when (ex.StatusCode == 404)
        {
            throw new FileNotFoundException("Location not found", location.OriginalString);
        }
    }

    internal static void List(Uri location, List<UriInfo> uris, Uri? startAfter, int limit)
    {
        // The "list" URL answers an S3 ListBucketResult of the keys under the location's path, a page at a time:
        // a truncated page gives a NextContinuationToken, which the same URL takes as continuation-token.
        var url = AxisClient.EntitlementPublishAsync("list", location).GetAwaiter().GetResult();
        string? token = null;
        do
        {
            XDocument result;
            // The first page uses the URL as returned, and later pages append the escaped token as
            // a continuation-token parameter.
            using (var stream = new Uri(token == null ? url : $"{url}&continuation-token={Uri.EscapeDataString(token)}").ToReadableStream())
                result = XDocument.Load(stream);

            var startKey = startAfter != null ? Uri.UnescapeDataString(startAfter.AbsolutePath).TrimStart('/') : null;
            // Elements are matched by local name, so the XML namespace of the reply does not
            // matter.
            foreach (var item in result.Descendants().Where(e => e.Name.LocalName == "Contents"))
            {
                // Value throws if the entry lacks the named child element.
                string Value(string name) => item.Elements().First(e => e.Name.LocalName == name).Value;

                var key = Value("Key");
                // Folder markers, and keys at or before startAfter in ordinal order, are skipped.
                if (key.EndsWith('/') || (startKey != null && string.CompareOrdinal(key, startKey) <= 0))
                    continue;

                lock (uris)
                {
                    // LastModified is parsed and adjusted to UTC before it is converted to Unix
                    // time.
                    uris.Add(new UriInfo(UriS3.Location(location, key), long.Parse(Value("Size")),
                        DateTime.Parse(Value("LastModified"), null, System.Globalization.DateTimeStyles.AdjustToUniversal).ToUnixTime(), AttributeFlag.None, null));

                    if (limit > 0 && uris.Count >= limit)
                        return;
                }
            }

            // Only the exact text "true" continues the loop, and a truncated page must then carry
            // NextContinuationToken or First throws.
            token = result.Descendants().FirstOrDefault(e => e.Name.LocalName == "IsTruncated")?.Value == "true"
                ? result.Descendants().First(e => e.Name.LocalName == "NextContinuationToken").Value : null;
        } while (token != null);
    }

    internal static UriInfo Info(Uri location, bool allowDirectory)
    {
        // When allowDirectory is true, a trailing slash is not special and the HEAD request
        // decides.
        if (!allowDirectory && location.AbsoluteUri.EndsWith('/'))
            throw new FileNotFoundException("Path is a directory, not a file", location.OriginalString);

        using var response = NotFound(location, () => AxisClient.EntitlementHeadAsync(location).GetAwaiter().GetResult());
        // A missing Content-Length gives size 0, and a missing Last-Modified gives no time.
        return new UriInfo(location, response.Content.Headers.ContentLength.GetValueOrDefault(),
            response.Content.Headers.LastModified?.ToUnixTimeSeconds(), AttributeFlag.None, null);
    }

    internal static UriStream ToReadableStream(Uri location, long startPosition)
    {
        var response = NotFound(location, () => AxisClient.EntitlementGetAsync(location, startPosition).GetAwaiter().GetResult());
        // The returned stream owns the response, and a missing Content-Length is passed on as -1.
        return new UriStream(new OwnedStream(response.Content.ReadAsStream(), response, startPosition), response.Content.Headers.ContentLength ?? -1, location);
    }

    internal static void Save(Uri location, Stream inputStream)
    {
        // The request disposes what it sends, so send a copy; its MD5 goes into the presigned URL.
        using var body = new DiskBackedMemoryStream();
        inputStream.CopyTo(body);
        // CopyTo and HashData each leave the buffer at its end, so it is rewound before hashing
        // and again before sending.
        body.Position = 0;
        var md5 = MD5.HashData(body);
        body.Position = 0;

        using var response = AxisClient.EntitlementPutAsync(location, body, md5, body.Length).GetAwaiter().GetResult();
    }

    internal static void Delete(Uri location)
    {
        // A directory is only a key prefix: nothing to delete.
        if (location.AbsolutePath.EndsWith('/'))
            return;

        using var response = AxisClient.EntitlementDeleteAsync(location).GetAwaiter().GetResult();
    }
}
