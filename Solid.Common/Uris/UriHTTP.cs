/*
 * Provides metadata and readable streams for HTTP locations through one shared HttpClient, whose
 * timeout and debug logging come from configuration read once at type initialisation. Info sends a
 * HEAD request and ToReadableStream sends a GET, optionally ranged. Both turn a 404 into
 * FileNotFoundException before any other status check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Solid.Common.Extensions;
using Solid.Common.IO;
using Solid.Common.Logging;

namespace Solid.Common.Uris;

public class UriHTTP
{
    public static readonly bool Debug = AppConfig.GetBool("http.debug", false);
    /// <summary>
    /// Timeout is in seconds and defaults to 60.
    /// </summary>
    public static readonly int Timeout = AppConfig.GetInt("http.timeout", 60);

    private static readonly HttpClient httpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(Timeout)
    };

    private static void DebugResponse(HttpResponseMessage response)
    {
        if (!Debug)
            return;

        Log.Report(LogMessageType.Debug, "HTTP Call", new OrderedDictionary<string, object?>
        {
            { "Location", response.RequestMessage!.RequestUri },
            { "Method", response.RequestMessage.Method.ToString() },
            { "RequestHeaders", response.RequestMessage.Headers.ToDictionary() },
            { "ResponseStatusCode", (int)response.StatusCode },
            { "ResponseHeaders", response.Headers.ToDictionary() }
        });
    }

    internal static UriInfo Info(Uri location, bool allowDirectory)
    {
        // A trailing slash is taken to mean a directory, and no request is sent in that case.
        if (!allowDirectory && location.AbsoluteUri.EndsWith('/'))
            throw new FileNotFoundException("Path is a directory, not a file", location.OriginalString);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Head, location);
        using var httpResponse = httpClient.Send(httpRequest);
        DebugResponse(httpResponse);

        if (httpResponse.StatusCode == HttpStatusCode.NotFound)
            throw new FileNotFoundException("Location not found", location.OriginalString);

        // The length check runs before the general success check, so a non-404 error response
        // without a Content-Length reports NotSupportedException rather than the status error.
        if (!httpResponse.Content.Headers.ContentLength.HasValue)
            throw new NotSupportedException("Web server not returning content length (" + location.OriginalString +
                                            ")");

        httpResponse.EnsureSuccessStatusCodeEx();

        // LastModified is null when the server sends no such header, which leaves ModifiedTime
        // unset.
        return new UriInfo(
            location,
            httpResponse.Content.Headers.ContentLength.GetValueOrDefault(),
            httpResponse.Content.Headers.LastModified?.ToUniversalTime().ToUnixTimeSeconds(),
            AttributeFlag.None,
            null);
    }

    internal static UriStream ToReadableStream(Uri location, long startPosition)
    {
        using var httpRequest = new HttpRequestMessage(HttpMethod.Get, location);

        // Requests the bytes from startPosition to the end, e.g. bytes=400-.
        if (startPosition > 0)
            httpRequest.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(startPosition, null);

        var httpResponse = httpClient.Send(httpRequest);
        try
        {
            DebugResponse(httpResponse);

            if (httpResponse.StatusCode == HttpStatusCode.NotFound)
                throw new FileNotFoundException("Location not found", location.OriginalString);

            // Manually check for success since we want to return the stream if the request
            // succeeds otherwise the stream will be closed by the .Dispose() call below.
            httpResponse.EnsureSuccessStatusCodeEx();
            // A server that answers 200 to a range request sends the whole body from byte 0, so
            // only 206 is accepted when resuming.
            if (startPosition > 0 && httpResponse.StatusCode != HttpStatusCode.PartialContent)
                throw new NotSupportedException("Web server ignored the range request (" + location.OriginalString + ")");

            // The response is handed to OwnedStream instead of being disposed here, so it stays
            // open while the caller reads. For a 206 reply the Content-Length counts only the
            // remaining bytes, e.g. 600 for a 1000-byte resource read from 400, and -1 marks an
            // unknown length.
            var stream = new OwnedStream(httpResponse.Content.ReadAsStream(), httpResponse, startPosition);
            return new UriStream(stream, httpResponse.Content.Headers.ContentLength ?? -1, location, null);
        }
        catch
        {
            // Dispose this on-the-way-out if there was an error
            httpResponse.Dispose();
            throw;
        }
    }
}
