using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Amazon.S3;
using Amazon.S3.Model;
using Solid.Common.Extensions;
using Solid.Common.IO;

namespace Solid.Common.Uris;

// s3://<bucket>/<key> on the AWS SDK. Keys come from Solid.Common.AWS.Credentials (s3.<bucket>.accessKey/secretKey/...),
// the region and endpoint from the SDK's own settings (AWS_REGION, AWS_ENDPOINT_URL_S3, profile).
internal static class UriS3
{
    /// <summary>
    /// Clients are created on first use for each authority and never removed, so the credentials
    /// come from the first location seen for that authority.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AmazonS3Client> clients = new();

    private static AmazonS3Client Client(Uri location)
    {
        return clients.GetOrAdd(location.Authority, _ => new AmazonS3Client(AWS.Credentials.FromLocation(location)));
    }

    /// <summary>
    /// For example, "/dir/a%20b.txt" gives the key "dir/a b.txt".
    /// </summary>
    private static string Key(Uri location)
    {
        return Uri.UnescapeDataString(location.AbsolutePath).TrimStart('/');
    }

    // A listed key as the same location typed would be: System.Uri keeps ( ) + ! $ & ' * , ; = : @ as they are.
    internal static Uri Location(Uri location, string key)
    {
        // UriBuilder escapes the path where needed, so "dir/a b.txt" becomes "/dir/a%20b.txt" and
        // Key maps it back; user info, query and fragment are not carried over.
        return new UriBuilder(location.Scheme, location.Host, location.Port, "/" + key).Uri;
    }

    internal static void List(Uri location, List<UriInfo> uris, Uri? startAfter, int limit)
    {
        // Prefix keeps the listing to keys under the location, and StartAfter makes the service
        // skip keys up to and including startAfter's key.
        var request = new ListObjectsV2Request
        {
            BucketName = location.Host,
            Prefix = Key(location),
            StartAfter = startAfter != null ? Key(startAfter) : null
        };

        ListObjectsV2Response response;
        do
        {
            response = Client(location).ListObjectsV2Async(request).GetAwaiter().GetResult();
            foreach (var item in response.S3Objects ?? [])
            {
                // Keys ending in '/' are folder markers, not files.
                if (item.Key.EndsWith('/'))
                    continue;

                lock (uris)
                {
                    // A missing size counts as 0 and a missing date gives no time.
                    uris.Add(new UriInfo(Location(location, item.Key), item.Size ?? 0, item.LastModified?.ToUniversalTime().ToUnixTime(), AttributeFlag.None, null));

                    if (limit > 0 && uris.Count >= limit)
                        return;
                }
            }

            // The next page continues from the token, and the loop ends once a page is not marked
            // truncated.
            request.ContinuationToken = response.NextContinuationToken;
        } while (response.IsTruncated == true);
    }

    internal static UriInfo Info(Uri location, bool allowDirectory)
    {
        if (location.AbsolutePath.EndsWith('/'))
        {
            if (!allowDirectory)
                throw new FileNotFoundException("Path is a directory, not a file", location.OriginalString);

            // A single key under the prefix is enough to show that the directory exists.
            var list = Client(location).ListObjectsV2Async(new ListObjectsV2Request { BucketName = location.Host, Prefix = Key(location), MaxKeys = 1 }).GetAwaiter().GetResult();
            if (list.S3Objects == null || list.S3Objects.Count == 0)
                throw new FileNotFoundException("Location not found", location.OriginalString);

            // Directories have size 0 and no time.
            return new UriInfo(location, 0, null, AttributeFlag.Directory, null);
        }

        try
        {
            // A metadata request reads the size and date without fetching the body.
            var response = Client(location).GetObjectMetadataAsync(location.Host, Key(location)).GetAwaiter().GetResult();
            return new UriInfo(location, response.ContentLength, response.LastModified?.ToUniversalTime().ToUnixTime(), AttributeFlag.None, null);
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            throw new FileNotFoundException("Location not found", location.OriginalString);
        }
    }

    internal static UriStream ToReadableStream(Uri location, long startPosition)
    {
        var request = new GetObjectRequest { BucketName = location.Host, Key = Key(location) };
        // Only a positive start asks for a range; a start of 400 sends "bytes=400-", which reads
        // from byte 400 to the end.
        if (startPosition > 0)
            request.ByteRange = new ByteRange($"bytes={startPosition}-");

        try
        {
            var response = Client(location).GetObjectAsync(request).GetAwaiter().GetResult();
            // The response stream is wrapped with the response it belongs to and the start
            // position; for a ranged read ContentLength counts only the returned bytes, for
            // example 600 for a 1000-byte object read from 400.
            return new UriStream(new OwnedStream(response.ResponseStream, response, startPosition), response.ContentLength, location);
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            throw new FileNotFoundException("Location not found", location.OriginalString);
        }
    }

    internal static void Save(Uri location, Stream inputStream)
    {
        // AutoCloseStream is false, so the caller's stream stays open after the upload.
        Client(location).PutObjectAsync(new PutObjectRequest
        {
            BucketName = location.Host,
            Key = Key(location),
            InputStream = inputStream,
            AutoCloseStream = false,
            UseChunkEncoding = false
        }).GetAwaiter().GetResult();
    }

    internal static void Delete(Uri location)
    {
        // A directory is only a key prefix: nothing to delete.
        if (location.AbsolutePath.EndsWith('/'))
            return;

        Client(location).DeleteObjectAsync(location.Host, Key(location)).GetAwaiter().GetResult();
    }
}
