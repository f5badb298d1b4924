/*
 * Turns every call into one blocking request on a single shared HttpClient and returns a Result
 * plus, on success, a seekable stream holding the whole reply body. Each public method only picks
 * the HTTP verb and either builds the URL from its parts with _BuildUrl or takes a ready URL. All
 * of them then go through _Perform. _Perform sends the request and blocks until it finishes. It
 * turns a bad status, a timeout or a connection error into a WebException inside the Result, and
 * copies the body into memory or a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

using Brimeto.Core;

/// <summary>
/// The HTTP requests of the Connect client. A request goes to scheme://basePath+path[?query],
/// with the given headers, and must answer within the timeout (milliseconds). Success is the
/// shared Result.Success with the reply body in the out stream; a failed request is a Result
/// carrying a WebException (ProtocolError for an error status, Timeout, ConnectFailure...) and a
/// null stream, and a download cancelled through the progress function gives Result.Cancelled.
/// </summary>
public static class HTTPUtils
{
    /// <summary>
    /// The client's own timeout is turned off: each call enforces its timeout with its own
    /// CancellationTokenSource in _Perform. That lets calls with different timeouts share this one
    /// client.
    /// </summary>
    private static readonly HttpClient s_oClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

    public static Result _PerformHttpGET(string sScheme, string sBasePath, string sPath, Dictionary<string, string> oQuery,
                                         Dictionary<string, string> oHeaders, string sContentType, int nTimeout,
                                         out Stream oResponseStream, bool bStreamed = false, Func<float, bool> fnProgress = null)
    {
        return _Perform(HttpMethod.Get, _BuildUrl(sScheme, sBasePath, sPath, oQuery), oHeaders, null, sContentType, nTimeout,
                        bStreamed, fnProgress, out oResponseStream);
    }

    /// <summary>
    /// Takes the full URL as given, with no query escaping, and never streams or reports progress.
    /// </summary>
    public static Result _PerformHttpGET(string sUrl, Dictionary<string, string> oHeaders, string sContentType, int nTimeout,
                                         out Stream oResponseStream)
    {
        return _Perform(HttpMethod.Get, sUrl, oHeaders, null, sContentType, nTimeout, false, null, out oResponseStream);
    }

    public static Result _PerformHttpPost(string sScheme, string sBasePath, string sPath, Dictionary<string, string> oQuery,
                                          Dictionary<string, string> oHeaders, string sBody, string sContentType, int nTimeout,
                                          out Stream oResponseStream)
    {
        return _Perform(HttpMethod.Post, _BuildUrl(sScheme, sBasePath, sPath, oQuery), oHeaders, sBody, sContentType, nTimeout,
                        false, null, out oResponseStream);
    }

    public static Result _PerformHttpPatch(string sScheme, string sBasePath, string sPath, Dictionary<string, string> oQuery,
                                           Dictionary<string, string> oHeaders, string sBody, string sContentType, int nTimeout,
                                           out Stream oResponseStream)
    {
        return _Perform(HttpMethod.Patch, _BuildUrl(sScheme, sBasePath, sPath, oQuery), oHeaders, sBody, sContentType, nTimeout,
                        false, null, out oResponseStream);
    }

    public static Result _PerformHttpDelete(string sScheme, string sBasePath, string sPath, Dictionary<string, string> oQuery,
                                            Dictionary<string, string> oHeaders, string sBody, string sContentType, int nTimeout,
                                            out Stream oResponseStream)
    {
        return _Perform(HttpMethod.Delete, _BuildUrl(sScheme, sBasePath, sPath, oQuery), oHeaders, sBody, sContentType, nTimeout,
                        false, null, out oResponseStream);
    }

    /// <summary>
    /// With no body argument, the request carries no content, and sContentType becomes an Accept
    /// header instead.
    /// </summary>
    public static Result _PerformHttpDelete(string sScheme, string sBasePath, string sPath, Dictionary<string, string> oQuery,
                                            Dictionary<string, string> oHeaders, string sContentType, int nTimeout,
                                            out Stream oResponseStream)
    {
        return _Perform(HttpMethod.Delete, _BuildUrl(sScheme, sBasePath, sPath, oQuery), oHeaders, null, sContentType, nTimeout,
                        false, null, out oResponseStream);
    }

    private static string _BuildUrl(string sScheme, string sBasePath, string sPath, Dictionary<string, string> oQuery)
    {
        StringBuilder oUrl = new StringBuilder();
        // The parts are joined with nothing added between them, so sBasePath or sPath must supply
        // any '/' separator themselves.
        oUrl.Append(sScheme).Append("://").Append(sBasePath).Append(sPath);
        if (oQuery != null && oQuery.Count > 0)
        {
            char cSeparator = '?';
            foreach (KeyValuePair<string, string> oParam in oQuery)
            {
                // Keys and values are percent-escaped and a null value becomes empty; for example
                // {"q": "a b", "n": null} gives "?q=a%20b&n=". Parameters appear in the
                // dictionary's enumeration order.
                oUrl.Append(cSeparator).Append(Uri.EscapeDataString(oParam.Key)).Append('=').Append(Uri.EscapeDataString(oParam.Value ?? string.Empty));
                cSeparator = '&';
            }
        }
        return oUrl.ToString();
    }

    /// <summary>
    /// The body is read whole, reporting the fraction done to fnProgress, which can cancel; a
    /// streamed reply (a model file) goes to a temporary file, deleted when the stream is closed,
    /// rather than to memory. Either way the caller gets a seekable stream.
    /// </summary>
    private static Result _Perform(HttpMethod oMethod, string sUrl, Dictionary<string, string> oHeaders, string sBody,
                                   string sContentType, int nTimeout, bool bStreamed, Func<float, bool> fnProgress,
                                   out Stream oResponseStream)
    {
        oResponseStream = null;
        // A timeout of zero or less means no limit. The same token also covers reading the body
        // below, so the timeout bounds the whole download and not just the wait for headers.
        using (CancellationTokenSource oTimeout = new CancellationTokenSource(nTimeout > 0 ? nTimeout : Timeout.Infinite))
        {
            HttpResponseMessage oResponse = null;
            try
            {
                HttpRequestMessage oRequest = new HttpRequestMessage(oMethod, sUrl);
                if (oHeaders != null)
                {
                    foreach (KeyValuePair<string, string> oHeader in oHeaders)
                    {
                        oRequest.Headers.TryAddWithoutValidation(oHeader.Key, oHeader.Value);
                    }
                }
                if (sBody != null)
                {
                    // With a body, the content type describes that body and falls back to
                    // text/plain; the body is always UTF-8 encoded.
                    oRequest.Content = new StringContent(sBody, Encoding.UTF8, string.IsNullOrEmpty(sContentType) ? "text/plain" : sContentType);
                }
                else if (!string.IsNullOrEmpty(sContentType))
                {
                    oRequest.Headers.TryAddWithoutValidation("Accept", sContentType);
                }

                // ResponseHeadersRead returns once the headers arrive, so a large body is not
                // buffered by the client before the copy below. The call blocks the calling thread
                // until then.
                oResponse = s_oClient.SendAsync(oRequest, HttpCompletionOption.ResponseHeadersRead, oTimeout.Token).GetAwaiter().GetResult();
                if (!oResponse.IsSuccessStatusCode)
                {
                    // This exception is not caught by the two specific handlers below; the general
                    // handler wraps it, keeping the ProtocolError status.
                    throw new WebException(string.Format("The remote server returned an error: ({0}) {1}.", (int)oResponse.StatusCode, oResponse.ReasonPhrase),
                                           null, WebExceptionStatus.ProtocolError, null);
                }

                Stream oBuffer = bStreamed
                    ? new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose)
                    : (Stream)new MemoryStream();
                using (Stream oBody = oResponse.Content.ReadAsStreamAsync(oTimeout.Token).GetAwaiter().GetResult())
                {
                    // A missing Content-Length is passed on as 0.
                    Result oCopy = StreamUtils.CopyStream(oBody, oBuffer, fnProgress, oResponse.Content.Headers.ContentLength ?? 0);
                    if (oCopy.Failed())
                    {
                        // Disposing the buffer also removes a streamed temp file, because it was
                        // opened with DeleteOnClose. The copy's own failure, such as a
                        // cancellation, is returned unchanged.
                        oBuffer.Dispose();
                        return oCopy;
                    }
                }
                // The body has been copied out of the response, so the returned stream stays
                // usable after the response is disposed in finally. Rewinding it lets the caller
                // read from the start.
                oBuffer.Position = 0;
                oResponseStream = oBuffer;
                return Result.Success;
            }
            catch (OperationCanceledException)
            {
                // The token is only cancelled by the timer, so any cancellation here, whether
                // during the send or the body read, is reported as a timeout.
                return Result.FromException(new WebException("The operation has timed out.", WebExceptionStatus.Timeout));
            }
            catch (HttpRequestException oException)
            {
                // The inner exception's message is appended because it usually carries the
                // socket-level cause, such as a refused connection or DNS failure.
                string sMessage = oException.InnerException == null ? oException.Message : oException.Message + " " + oException.InnerException.Message;
                return Result.FromException(new WebException(sMessage, null, WebExceptionStatus.ConnectFailure, null));
            }
            catch (Exception oException)
            {
                return Result.FromException(oException);
            }
            finally
            {
                // Runs on every path, including the early return after a failed copy.
                if (oResponse != null)
                {
                    oResponse.Dispose();
                }
            }
        }
    }
}
