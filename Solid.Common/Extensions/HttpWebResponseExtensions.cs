/*
 * Extension methods on HttpWebRequest that fetch a response either without treating HTTP error
 * statuses as failures or with a timeout in seconds and cancellation. The timed variants start the
 * request asynchronously, then poll its wait handle every 250 ms. Between polls they check elapsed
 * time and the CancellationTokenSource, and they abort the request before throwing. The
 * NoException variants catch WebException and hand back the error response when its status is
 * allowed, and the last overload forwards to the timed one with no status filter.
 */
using System;
using System.Net;
using System.Threading;

namespace Solid.Common.Extensions
{
    public static class HttpWebResponseExtensions
    {
        /// <summary>
        /// Returns error responses too. A WebException carrying an HTTP response yields that
        /// response when ValidErrorCodes is null or lists its status, and otherwise rethrows. A
        /// WebException with no response, such as a connection failure, always rethrows.
        /// </summary>
        public static HttpWebResponse GetResponseNoException(this HttpWebRequest Request, HttpStatusCode[] ValidErrorCodes = null)
        {
            try
            {
                return Request.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                var Result = ex.Response as HttpWebResponse;
                if (Result == null)
                    throw;
                if (ValidErrorCodes != null && !Array.Exists(ValidErrorCodes, p => p == Result.StatusCode))
                    throw;
                return Result;
            }
        }

        public static HttpWebResponse GetResponse(this HttpWebRequest Request, int Timeout, CancellationTokenSource CancelToken = null)
        {
            var AsyncResult = Request.BeginGetResponse(null, null);
            var StartTime = DateTime.UtcNow;
            do
            {
                // Timeout is in seconds, and zero or less means no limit. With Timeout 5 the abort
                // happens on the first poll after 5 s have passed, so up to about 250 ms later.
                if (Timeout > 0)
                {
                    if ((DateTime.UtcNow - StartTime).TotalSeconds > Timeout)
                    {
                        Request.Abort();
                        throw new TimeoutException(string.Format("Request timeout ({0})", Request.RequestUri.OriginalString));
                    }
                }
                if (CancelToken != null && CancelToken.IsCancellationRequested)
                {
                    Request.Abort();
                    throw new OperationCanceledException(string.Format("Request cancelled ({0})", Request.RequestUri.OriginalString));
                }
            } while (!AsyncResult.AsyncWaitHandle.WaitOne(250, false));

            var Response = (HttpWebResponse)Request.EndGetResponse(AsyncResult);
            // A cancellation requested after the response arrived still throws instead of
            // returning the response.
            if (CancelToken != null && CancelToken.IsCancellationRequested)
                throw new OperationCanceledException(string.Format("Request cancelled ({0})", Request.RequestUri.OriginalString));
            return Response;
        }

        public static HttpWebResponse GetResponseNoException(this HttpWebRequest Request, int Timeout, HttpStatusCode[] ValidErrorCodes, CancellationTokenSource CancelToken = null)
        {
            HttpWebResponse Result = null;
            try
            {
                var AsyncResult = Request.BeginGetResponse(null, null);
                var StartTime = DateTime.UtcNow;
                do
                {
                    if (Timeout > 0)
                    {
                        if ((DateTime.UtcNow - StartTime).TotalSeconds > Timeout)
                        {
                            Request.Abort();
                            throw new TimeoutException(string.Format("Request timeout ({0})", Request.RequestUri.OriginalString));
                        }
                    }
                    if (CancelToken != null && CancelToken.IsCancellationRequested)
                    {
                        Request.Abort();
                        throw new OperationCanceledException(string.Format("Request cancelled ({0})", Request.RequestUri.OriginalString));
                    }
                } while (!AsyncResult.AsyncWaitHandle.WaitOne(250, false));
                Result = (HttpWebResponse)Request.EndGetResponse(AsyncResult);
            }
            catch (WebException ex)
            {
                // Timeouts and cancellations thrown from the polling loop are not WebException, so
                // they pass straight through this handler to the caller.
                Result = ex.Response as HttpWebResponse;
                if (Result == null)
                    throw;
                if (ValidErrorCodes != null && !Array.Exists(ValidErrorCodes, p => p == Result.StatusCode))
                    throw;
            }
            // Checked after both successful and accepted error responses, so a late cancellation
            // wins over either.
            if (CancelToken != null && CancelToken.IsCancellationRequested)
                throw new OperationCanceledException(string.Format("Request cancelled ({0})", Request.RequestUri.OriginalString));
            return Result;
        }

        public static HttpWebResponse GetResponseNoException(this HttpWebRequest Request, int Timeout, CancellationTokenSource CancelToken = null)
        {
            // Null ValidErrorCodes means any HTTP error response is returned rather than thrown.
            return GetResponseNoException(Request, Timeout, null, CancelToken);
        }
    }
}
