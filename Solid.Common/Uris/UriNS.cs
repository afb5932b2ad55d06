using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Solid.Common.Extensions;
using Solid.Common.IO;

namespace Solid.Common.Uris;

// ns://<host>/<cpcode>/<path>: CDN origin storage over the NetStorage HTTP API. The key name and key are the
// location's user and password (ns.<host>.user, ns.<host>.password); ns.<host>.endpoint overrides https://<host>.
internal static class UriNS
{
    /// <summary>
    /// Shared by every request; its timeout, in seconds, is the one set for plain HTTP locations.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(UriHTTP.Timeout)
    };

    /// <summary>
    /// Returns an undisposed response read only as far as its headers, so the caller owns it and
    /// must dispose it; on any failure it is disposed here before the exception leaves.
    /// </summary>
    private static HttpResponseMessage Request(Uri location, HttpMethod method, string path, string action, Stream? content = null)
    {
        // The auth data line carries the current Unix time in seconds, a random number and the key
        // name taken from the location's user, and it is sent as is in its own header.
        var authData = $"5, 0.0.0.0, 0.0.0.0, {DateTimeOffset.UtcNow.ToUnixTimeSeconds()}, {RandomNumberGenerator.GetInt32(int.MaxValue)}, {location.User()}";
        // HMAC-SHA256 keyed with the location's password, over the auth data, the path and the
        // action header line with its trailing newline; the path must be the same string that is
        // appended to the endpoint below.
        var sign = HMACSHA256.HashData(Encoding.UTF8.GetBytes(location.Password()), Encoding.UTF8.GetBytes($"{authData}{path}\nx-akamai-acs-action:{action}\n"));

        // The endpoint's trailing slash is trimmed because the path starts with one, so an
        // endpoint ending in "/" plus "/123/a.txt" still gives a single slash between them.
        var request = new HttpRequestMessage(method, location.GetConfigString("endpoint", $"https://{location.Authority}").TrimEnd('/') + path);
        request.Headers.Add("X-Akamai-ACS-Action", action);
        request.Headers.Add("X-Akamai-ACS-Auth-Data", authData);
        request.Headers.Add("X-Akamai-ACS-Auth-Sign", Convert.ToBase64String(sign));
        if (content != null)
            request.Content = new StreamContent(content);

        var response = httpClient.Send(request, HttpCompletionOption.ResponseHeadersRead);
        try
        {
            // A 404 becomes FileNotFoundException so that callers can tell a missing location from
            // other failures, which are left to EnsureSuccessStatusCodeEx.
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new FileNotFoundException("Location not found", location.OriginalString);

            response.EnsureSuccessStatusCodeEx();
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    private static XElement RequestXml(Uri location, string path, string action)
    {
        // The response is disposed once the whole body has been loaded into the XElement.
        using var response = Request(location, HttpMethod.Get, path, action);
        return XElement.Load(response.Content.ReadAsStream());
    }

    /// <summary>
    /// Adds one UriInfo per file under the location, skips names at or before startAfter in ordinal
    /// order, and stops once uris holds limit entries when limit is positive.
    /// </summary>
    internal static void List(Uri location, List<UriInfo> uris, Uri? startAfter, int limit)
    {
        // "list" walks the tree in name order from a path up to "end"; a "resume" element gives the next path.
        var path = location.AbsolutePath;
        // '0' is the character right after '/', so "end" bounds the walk just past the folder: for
        // path "/123/dir/", end is "123/dir0" and folder is "123/dir/".
        var end = Uri.UnescapeDataString(path).Trim('/') + "0";
        var folder = Uri.UnescapeDataString(path).TrimStart('/');
        // startAfter is compared as its unescaped path without the leading slash, the same form
        // the listed names have.
        var startName = startAfter != null ? Uri.UnescapeDataString(startAfter.AbsolutePath).TrimStart('/') : null;
        while (path != null)
        {
            var list = RequestXml(location, path, $"version=1&action=list&format=xml&max_entries=1000&end={Uri.EscapeDataString(end)}");
            // Only entries typed "file" are listed, so directories in the reply are skipped.
            foreach (var file in list.Elements("file").Where(f => (string?)f.Attribute("type") == "file"))
            {
                var name = (string)file.Attribute("name")!;
                // Names that sort between the folder and "end" but lie beside it ("dir.txt", "dir-2/") are not listed.
                if (!name.StartsWith(folder, StringComparison.Ordinal) || (startName != null && string.CompareOrdinal(name, startName) <= 0))
                    continue;

                // The count is checked inside the same lock as the add, so with a limit of 2 the
                // method returns right after the second entry is added.
                lock (uris)
                {
                    uris.Add(new UriInfo(UriS3.Location(location, name),
                        (long)file.Attribute("size")!, (long)file.Attribute("mtime")!, AttributeFlag.None, null));

                    if (limit > 0 && uris.Count >= limit)
                        return;
                }
            }

            // A reply with no resume element ends the loop; otherwise the next request starts at
            // the resume name, turned into an escaped path the same way listed names are.
            var resume = (string?)list.Element("resume")?.Attribute("start");
            path = resume != null ? UriS3.Location(location, resume).AbsolutePath : null;
        }
    }

    internal static UriInfo Info(Uri location, bool allowDirectory)
    {
        // A stat reply without a file element is treated as a missing location.
        var file = RequestXml(location, location.AbsolutePath, "version=1&action=stat&format=xml").Element("file")
            ?? throw new FileNotFoundException("Location not found", location.OriginalString);

        if ((string?)file.Attribute("type") == "dir")
        {
            if (!allowDirectory)
                throw new FileNotFoundException("Path is a directory, not a file", location.OriginalString);

            // Directories get size 0 and the Directory flag; a missing mtime, here or for a file,
            // gives a null time.
            return new UriInfo(location, 0, (long?)file.Attribute("mtime"), AttributeFlag.Directory, null);
        }

        // A file must carry a size attribute, because the explicit long conversion throws when it
        // is missing.
        return new UriInfo(location, (long)file.Attribute("size")!, (long?)file.Attribute("mtime"), AttributeFlag.None, null);
    }

    internal static UriStream ToReadableStream(Uri location, long startPosition)
    {
        // The download action reads whole files only: keep the file and read on from the start position, where
        // Position and Length are those of the file (as for local files).
        using var response = Request(location, HttpMethod.Get, location.AbsolutePath, "version=1&action=download");
        // The buffer takes the whole body, and if copying fails it is disposed before the error
        // rises.
        var stream = new DiskBackedMemoryStream();
        try
        {
            response.Content.ReadAsStream().CopyTo(stream);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
        // For example, a 1000-byte file read from 400 gives Position 400 and Length 1000.
        stream.Position = startPosition;
        return new UriStream(stream, stream.Length, location);
    }

    internal static void Save(Uri location, Stream inputStream)
    {
        // The response is only disposed, since Request has already thrown on any failed upload.
        using var response = Request(location, HttpMethod.Put, location.AbsolutePath, "version=1&action=upload&upload-type=binary", inputStream);
    }

    internal static void Delete(Uri location)
    {
        try
        {
            // A trailing slash means a directory, removed with rmdir on the path without that
            // slash; anything else is deleted as a file.
            using var response = location.AbsolutePath.EndsWith('/')
                ? Request(location, HttpMethod.Post, location.AbsolutePath.TrimEnd('/'), "version=1&action=rmdir")
                : Request(location, HttpMethod.Post, location.AbsolutePath, "version=1&action=delete");
        }
        catch (HttpResponseFailureException ex) when (ex.StatusCode == (int)HttpStatusCode.Conflict && location.AbsolutePath.EndsWith('/'))
        {
            // A directory that is not empty stays, as with local folders.
        }
        catch (FileNotFoundException) when (location.AbsolutePath.EndsWith('/'))
        {
        }
    }
}
