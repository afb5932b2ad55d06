/*
 * Wraps a storage HTTP API. Login posts credentials to account/login and returns the token from a
 * response header, and LimelightCredentials then carries that token with the endpoint, timeout and
 * debug flag into every other call. Stat, DeleteDir, DeleteFile, ListDir and ListFile go through
 * InvokeJsonRpc, which posts a JSON-RPC 2.0 envelope and checks the id, error, result code and
 * HTTP status. Login and Upload go through InvokeRest, which checks the HTTP status and the
 * X-Agile-Status header. A progress object that is a CancelProgress also supplies the cancellation
 * source for each request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solid.Common.Extensions;

namespace Solid.Common.Limelight {
    public class ListFileResult {
        /// <summary>
        /// Maps the entry's JSON "name" and "stat" fields.
        /// </summary>
        [JsonProperty("name")]
        public string Name;
        [JsonProperty("stat")]
        public StatResult Stat;
    }

    public static class Storage {
        /// <summary>
        /// Returns null when Progress is null or is not a CancelProgress, so the request then runs
        /// with no cancellation source.
        /// </summary>
        private static CancellationTokenSource GetCancelTokenSource(IProgress<AsyncStatus> Progress) {
            return (Progress as CancelProgress<AsyncStatus>)?.Token;
        }        

        /// <summary>
        /// Snapshots the request and response headers for a Debug progress report, keeping header
        /// order.
        /// </summary>
        private static void DebugResponse(HttpWebRequest Request, HttpWebResponse Response, IProgress<AsyncStatus> Progress = null) {
            var RequestHeaders = new OrderedDictionary<string, string>();
            for (int i = 0; i < Request.Headers.Count; i++) {
                var HeaderKey = Request.Headers.GetKey(i);
                // Header names are compared case-insensitively, so a header sent as
                // "x-agile-password" is still masked as "***".
                var IsSecret = string.Equals(HeaderKey, "X-Agile-Authorization", StringComparison.OrdinalIgnoreCase) || string.Equals(HeaderKey, "X-Agile-Password", StringComparison.OrdinalIgnoreCase);
                // Multi-valued headers are joined with commas into one string.
                RequestHeaders.Add(HeaderKey, IsSecret ? "***" : string.Join(",", Request.Headers.GetValues(i)));
            }            

            var ResponseHeaders = new OrderedDictionary<string, string>();
            for (int i = 0; i < Response.Headers.Count; i++) {
                ResponseHeaders.Add(Response.Headers.GetKey(i), string.Join(",", Response.Headers.GetValues(i)));
            }

            Progress.Report(AsyncStatusType.Debug, "Limelight API Call", new OrderedDictionary<string, object> {
                {"Location", Request.RequestUri.OriginalString},
                {"Method", Request.Method},
                {"RequestHeaders", RequestHeaders},
                {"ResponseStatusCode", (int) Response.StatusCode},
                {"ResponseHeaders", ResponseHeaders}
            });
        }

        /// <summary>
        /// Request id counter shared by every call on every thread; the first call sends id 1.
        /// </summary>
        private static int Id = 0;
        private static JToken InvokeJsonRpc(string Endpoint, string Method, JObject Params, int Timeout, bool Debug, IProgress<AsyncStatus> Progress = null) {
            var Request = WebRequest.Create($"{Endpoint}jsonrpc2/") as HttpWebRequest;
            Request.ContentType = "application/json;charset=utf-8";
            Request.Method = "POST";

            JObject DocResult = null;
            JToken Result = null;

            // The local Id shadows the static counter, which is why the field is qualified as
            // Storage.Id. Interlocked gives each concurrent call a distinct id.
            var Id = Interlocked.Increment(ref Storage.Id);
            // Serializes as {"id":1,"method":"stat","params":{...},"jsonrpc":"2.0"}.
            var Payload = new JObject(
                new JProperty("id", Id),
                new JProperty("method", Method),
                new JProperty("params", Params),
                new JProperty("jsonrpc", "2.0"));
            // Disposing the writer closes the request stream, which completes the body before the
            // response is requested.
            using (var RequestStream = Request.GetRequestStream())
            using (var sw = new StreamWriter(RequestStream)) {
                sw.Write(Payload);
            }

            var HttpStatusCode = 0;
            using (var Response = Request.GetResponseNoException(Timeout, GetCancelTokenSource(Progress))) {
                if (Debug) DebugResponse(Request, Response, Progress);
                using (var ResponseStream = Response.GetResponseStream())
                using (var sr = new StreamReader(ResponseStream, System.Text.Encoding.UTF8)) {
                    // The body is parsed before any status check, so a reply that is not a JSON
                    // object throws here whatever its HTTP status.
                    DocResult = JObject.Parse(sr.ReadToEnd());
                }
                HttpStatusCode = Convert.ToInt32(Response.StatusCode);
            }

            // A missing "id" converts to 0, which never matches a sent id because ids start at 1,
            // so it is reported as a mismatch.
            if (Convert.ToInt32(DocResult["id"]) != Id) {
                throw new InvalidDataException($"JsonRPC {Method} mismatched id");
            }

            // A JSON-RPC error object takes precedence over the result and HTTP status. Code -1
            // with message "Not found" throws with the message "Not found (-1)".
            var ErrorObj = DocResult["error"] as JObject;
            if (ErrorObj != null) {
                var ObjectCode = Convert.ToInt32(ErrorObj["code"]);
                var ObjectMessage = ErrorObj["message"].ToString();
                throw new JsonRpcException(ObjectCode, $"{ObjectMessage} ({ObjectCode})");
            }

            Result = DocResult["result"];
            if (Result == null) {
                throw new MissingFieldException($"JsonRPC {Method} missing result");
            }

            // A result that is a string, boolean or null keeps AgileStatus.UnknownError as its
            // status.
            var ApiStatus = AgileStatus.UnknownError;
            switch (Result.Type) {
                case JTokenType.Object:
                    // An object result carries its status in "code". If "code" is absent it
                    // converts to 0 and the call counts as successful.
                    ApiStatus = Convert.ToInt32(Result["code"]);
                    break;
                case JTokenType.Array:
                    // Arrays carry no code and are treated as success.
                    ApiStatus = 0;
                    break;
                case JTokenType.Integer:
                    ApiStatus = Convert.ToInt32(Result);
                    break;
            }

            // Success needs both HTTP 200 and API status 0. A 200 response with code 5 still
            // throws, with both values in the exception.
            if (HttpStatusCode != 200 || ApiStatus != 0) {
                throw new AgileException(ApiStatus, HttpStatusCode, $"JsonRPC {Method} failed Url={Request.RequestUri.OriginalString}, ApiStatus={ApiStatus}, HttpStatus={HttpStatusCode}");
            }

            return Result;            
        }        

        /// <summary>
        /// On success the caller owns the returned response and must dispose it. On failure it is
        /// disposed here before throwing.
        /// </summary>
        private static HttpWebResponse InvokeRest(HttpWebRequest Request, int Timeout, bool Debug, IProgress<AsyncStatus> Progress = null) {
            var Response = Request.GetResponseNoException(Timeout, GetCancelTokenSource(Progress));
            if (Debug) DebugResponse(Request, Response, Progress);

            var HttpStatusCode = Convert.ToInt32(Response.StatusCode);
            var ApiStatus = AgileStatus.UnknownError;
            // A missing or empty X-Agile-Status header leaves ApiStatus at
            // AgileStatus.UnknownError. A non-numeric value makes Convert.ToInt32 throw
            // FormatException.
            var HeaderAgileStatus = Response.Headers.Get("X-Agile-Status");
            if (!string.IsNullOrEmpty(HeaderAgileStatus)) {
                ApiStatus = Convert.ToInt32(HeaderAgileStatus);
            }

            if (HttpStatusCode != 200 || ApiStatus != 0) {
                Response.Dispose();
                throw new AgileException(ApiStatus, HttpStatusCode, $"HTTP {Request.Method} failed Url={Request.RequestUri.OriginalString}, ApiStatus={ApiStatus}, HttpStatus={HttpStatusCode}");
            }

            return Response;            
        }

        /// <summary>
        /// Expire is sent as its decimal string in X-Agile-Expiry. The return value is the
        /// X-Agile-Token header, or null if the server omits it.
        /// </summary>
        public static string Login(string Endpoint, string User, string Password, int Expire, int Timeout, IProgress<AsyncStatus> Progress = null) {
            var Request = WebRequest.Create($"{Endpoint}account/login") as HttpWebRequest;
            Request.ContentType = "application/json;charset=utf-8";
            Request.Method = "POST";
            Request.Headers.Add("X-Agile-Username", User);
            Request.Headers.Add("X-Agile-Password", Password);
            Request.Headers.Add("X-Agile-Subdir", "/");
            Request.Headers.Add("X-Agile-Expiry", Convert.ToString(Expire));

            try {
                // Debug is passed as false here, so a login request is never reported through
                // DebugResponse.
                using (var Response = Storage.InvokeRest(Request, Timeout, false, Progress)) {
                    return Response.Headers.Get("X-Agile-Token");
                }                
            } catch (AgileException e) {
                // The three credential statuses become InvalidCredentialException. Any other
                // AgileException is rethrown with its stack intact.
                switch(e.AgileStatusCode) {
                    case AgileStatus.InvalidLogin:
                    case AgileStatus.EmptyPassword:
                    case AgileStatus.EmptyUsername: {
                        throw new InvalidCredentialException($"Invalid username or password ({Endpoint})");
                    }
                    default: {
                        throw;
                    }
                }
            }            
        }        

        /// <summary>
        /// The result token is deserialized into StatResult. When Detail is true the request asks
        /// the server for extra detail.
        /// </summary>
        public static StatResult Stat(LimelightCredentials Credentials, string RemotePath, bool Detail, IProgress<AsyncStatus> Progress = null) {
            var Result = Storage.InvokeJsonRpc(Credentials.Endpoint, "stat", new JObject(
                new JProperty("token", Credentials.AuthToken),
                new JProperty("path", RemotePath),
                new JProperty("detail", Detail)), Credentials.Timeout, Credentials.Debug, Progress);

            return Result.ToObject<StatResult>();
        }

        /// <summary>
        /// The RPC result is not used; the call succeeds when InvokeJsonRpc does not throw.
        /// </summary>
        public static void DeleteDir(LimelightCredentials Credentials, string RemotePath, IProgress<AsyncStatus> Progress = null) {
            var Result = Storage.InvokeJsonRpc(Credentials.Endpoint, "deleteDir", new JObject(
                new JProperty("token", Credentials.AuthToken),
                new JProperty("path", RemotePath)), Credentials.Timeout, Credentials.Debug, Progress);
        }

        public static void DeleteFile(LimelightCredentials Credentials, string RemotePath, IProgress<AsyncStatus> Progress = null) {
            var Result = Storage.InvokeJsonRpc(Credentials.Endpoint, "deleteFile", new JObject(
                new JProperty("token", Credentials.AuthToken),
                new JProperty("path", RemotePath)), Credentials.Timeout, Credentials.Debug, Progress);
        }

        /// <summary>
        /// Fetches one page of PageSize entries. Cookie is passed through to the server as the
        /// paging position.
        /// </summary>
        public static ListDirResults ListDir(LimelightCredentials Credentials, string RemotePath, int PageSize, ulong Cookie, bool Stat, IProgress<AsyncStatus> Progress = null) {
            var Result = Storage.InvokeJsonRpc(Credentials.Endpoint, "listDir", new JObject(
                new JProperty("token", Credentials.AuthToken),
                new JProperty("path", RemotePath),
                new JProperty("pageSize", PageSize),
                new JProperty("cookie", Cookie),
                new JProperty("stat", Stat)), Credentials.Timeout, Credentials.Debug, Progress).ToObject<ListDirResults>();

            // Entries that have a stat are tagged as directories. Entries whose stat is null, for
            // example when Stat is false, are left untouched.
            foreach (var l in Result.List) {
                if (l.Stat != null) l.Stat.Type = AgileType.Directory;
            }

            return Result;
        }

        /// <summary>
        /// Mirrors ListDir, but tags each stat-bearing entry as a file.
        /// </summary>
        public static ListFileResults ListFile(LimelightCredentials Credentials, string RemotePath, int PageSize, ulong Cookie, bool Stat, IProgress<AsyncStatus> Progress = null) {
            var Result = Storage.InvokeJsonRpc(Credentials.Endpoint, "listFile", new JObject(
                new JProperty("token", Credentials.AuthToken),
                new JProperty("path", RemotePath),
                new JProperty("pageSize", PageSize),
                new JProperty("cookie", Cookie),
                new JProperty("stat", Stat)), Credentials.Timeout, Credentials.Debug, Progress).ToObject<ListFileResults>();

            foreach (var l in Result.List) {
                if (l.Stat != null) l.Stat.Type = AgileType.File;
            }

            return Result;
        }

        public static void Upload(LimelightCredentials Credentials, string RemotePath, Stream UploadStream, IProgress<AsyncStatus> Progress = null) {
            // For "/a/b/c.txt" the basename is "c.txt" and the directory is "/a/b". Backslashes
            // from GetDirectoryName on Windows are turned into forward slashes.
            var RemoteFile = Path.GetFileName(RemotePath);
            var RemoteDir = Path.GetDirectoryName(RemotePath).Replace("\\", "/");

            var Request = WebRequest.Create($"{Credentials.Endpoint}post/raw") as HttpWebRequest;
            Request.ContentType = "application/octet-stream";
            Request.Method = "POST";
            Request.Headers.Add("X-Agile-Authorization", Credentials.AuthToken);
            Request.Headers.Add("X-Agile-ContentType", "application/octet-stream");
            Request.Headers.Add("X-Agile-Directory", RemoteDir);
            Request.Headers.Add("X-Agile-Basename", RemoteFile);
            Request.Headers.Add("X-Agile-Recursive", "true");

            // The digest is computed while the stream is copied, so the upload is read only once.
            var SHA256HashHex = HashAlgorithm.Create("SHA256");

            using (var RequestStream = Request.GetRequestStream()) {
                // The hash object is handed to the copy so that its Hash, read after the response,
                // covers the uploaded bytes.
                UploadStream.CopyTo(RequestStream, 16384, 0d, null, SHA256HashHex, Progress);
            }            

            using (var Response = Storage.InvokeRest(Request, 0, Credentials.Debug, Progress)) {
                var ResponseSHA256 = Response.Headers.Get("X-Agile-Checksum");
                // The server's X-Agile-Checksum header is compared with the local hex digest,
                // ignoring case. A missing header compares as null and fails the check.
                if (string.Compare(ResponseSHA256, SHA256HashHex.Hash.ToHexString(), true) != 0) {
                    throw new InvalidDataException($"Checksum failed ({RemotePath})");
                }
            }
        }
    }

    /// <summary>
    /// Holds the settings for every call after Login; all setters are private, so the values are
    /// fixed once the object is built.
    /// </summary>
    public class LimelightCredentials {
        /// <summary>
        /// Endpoint is used as a URL prefix and so needs its trailing slash.
        /// </summary>
        public string Endpoint { get; private set; } = string.Empty;
        public string AuthToken { get; private set; } = string.Empty;
        /// <summary>
        /// The default of 30 never takes effect, because the only constructor always assigns
        /// Timeout.
        /// </summary>
        public int Timeout { get; private set; } = 30;

        public LimelightCredentials(string Endpoint, string AuthToken, int Timeout, bool Debug) {
            this.Endpoint = Endpoint;
            this.AuthToken = AuthToken;
            this.Timeout = Timeout;
            this.Debug = Debug;
        }

        /// <summary>
        /// When true, every JSON-RPC call and Upload reports its request and response headers
        /// through Progress.
        /// </summary>
        public bool Debug { get; private set; } = false;
    }
}
