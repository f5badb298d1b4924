using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

using Brimeto.Core;
using Newtonsoft.Json.Linq;

/// <summary>
/// A blocking HTTP client for the REST calls: one request per call, the headers in Headers, the
/// whole exchange (sending and reading the reply) within the timeout. A reply whose status is not
/// a success, a timeout or a network error is a failed Result and no stream.
/// </summary>
public class RestClient
{
	public enum Verb
	{
		GET,
		POST,
		PUT
	}

	static readonly HttpClient s_oClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

	public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

	int m_nTimeout = 100000;

	/// <summary>
	/// The time a whole request may take, in milliseconds.
	/// </summary>
	public void SetTimeout(int nMilliseconds)
	{
		m_nTimeout = nMilliseconds;
	}

	public Result DownloadJSON(string sUrl, out JObject oJson)
	{
		return DownloadJSON(sUrl, Verb.GET, out oJson);
	}

	/// <summary>
	/// The reply read as a JSON object; a reply that is not one is a failure.
	/// </summary>
	public Result DownloadJSON(string sUrl, Verb nVerb, out JObject oJson)
	{
		oJson = null;
		Stream oStream;
		long nLength;
		Result oResult = DownloadFromURL(sUrl, nVerb, out oStream, out nLength);
		if (oResult.Failed())
			return oResult;
		using (oStream)
		{
			string sText;
			oResult = StreamUtils.ReadAsUTF8String(oStream, out sText);
			if (oResult.Failed())
				return oResult;
			try
			{
				oJson = JObject.Parse(sText);
				return Result.Success;
			}
			catch (Exception oException)
			{
				return Result.FromException(oException);
			}
		}
	}

	public Result DownloadFromURL(string sUrl, out Stream oStream, out long nLength)
	{
		return DownloadFromURL(sUrl, Verb.GET, out oStream, out nLength);
	}

	/// <summary>
	/// GET with progress: fnProgress gets the fraction read and stops the download (a failure) by
	/// returning true.
	/// </summary>
	public Result DownloadFromURL(string sUrl, out Stream oStream, out long nLength, Func<float, bool> fnProgress)
	{
		return _Perform(Verb.GET, sUrl, null, null, null, fnProgress, out oStream, out nLength);
	}

	/// <summary>
	/// The reply body in a stream positioned at its start, and its length. rgBody, when given, is
	/// sent with sContentType.
	/// </summary>
	public Result DownloadFromURL(string sUrl, Verb nVerb, out Stream oStream, out long nLength, byte[] rgBody = null, string sContentType = null)
	{
		return _Perform(nVerb, sUrl, rgBody, sContentType, null, null, out oStream, out nLength);
	}

	/// <summary>
	/// GET into oDest, with progress as in DownloadFromURL.
	/// </summary>
	public Result DownloadURLToStream(string sUrl, Stream oDest, Func<float, bool> fnProgress)
	{
		Stream oStream;
		long nLength;
		return _Perform(Verb.GET, sUrl, null, null, oDest, fnProgress, out oStream, out nLength);
	}

	Result _Perform(Verb nVerb, string sUrl, byte[] rgBody, string sContentType, Stream oDest, Func<float, bool> fnProgress,
	                out Stream oStream, out long nLength)
	{
		oStream = null;
		nLength = 0;
		try
		{
			using (CancellationTokenSource oCancel = new CancellationTokenSource(m_nTimeout))
			using (HttpRequestMessage oRequest = new HttpRequestMessage(_Method(nVerb), sUrl))
			{
				foreach (KeyValuePair<string, string> oHeader in Headers)
					oRequest.Headers.TryAddWithoutValidation(oHeader.Key, oHeader.Value);
				if (rgBody != null || nVerb != Verb.GET)
				{
					oRequest.Content = new ByteArrayContent(rgBody ?? new byte[0]);
					if (sContentType != null)
						oRequest.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(sContentType);
				}
				using (HttpResponseMessage oResponse = s_oClient.SendAsync(oRequest, HttpCompletionOption.ResponseHeadersRead, oCancel.Token).GetAwaiter().GetResult())
				{
					if (!oResponse.IsSuccessStatusCode)
						return new Result((int)oResponse.StatusCode, "HTTP " + (int)oResponse.StatusCode + " " + oResponse.ReasonPhrase + ": " + sUrl);

					long nExpected = oResponse.Content.Headers.ContentLength ?? 0;
					Stream oTarget = oDest ?? new MemoryStream();
					using (Stream oBody = oResponse.Content.ReadAsStreamAsync(oCancel.Token).GetAwaiter().GetResult())
					{
						byte[] rgBuffer = new byte[81920];
						long nRead = 0;
						int n;
						while ((n = oBody.ReadAsync(rgBuffer, 0, rgBuffer.Length, oCancel.Token).GetAwaiter().GetResult()) > 0)
						{
							oTarget.Write(rgBuffer, 0, n);
							nRead += n;
							if (fnProgress != null && fnProgress(nExpected > 0 ? (float)nRead / nExpected : 0f))
								return Result.Cancelled;
						}
						nLength = nRead;
					}
					if (oDest == null)
					{
						oTarget.Seek(0, SeekOrigin.Begin);
						oStream = oTarget;
					}
					return Result.Success;
				}
			}
		}
		catch (OperationCanceledException)
		{
			return new Result(WINERROR.ERROR_TIMEOUT, "Timeout: " + sUrl);
		}
		catch (Exception oException)
		{
			return Result.FromException(oException);
		}
	}

	static HttpMethod _Method(Verb nVerb)
	{
		switch (nVerb)
		{
		case Verb.POST:
			return HttpMethod.Post;
		case Verb.PUT:
			return HttpMethod.Put;
		default:
			return HttpMethod.Get;
		}
	}
}
