// Stand-in for BestHTTP's HTTPRequest, written for this repository from what the client calls.
// A real request through System.Net.Http, sent on a background task. The finished-callback runs on
// the main thread, from the hidden driver's Update (see HTTPUpdateDelegator), with a null response
// when the request failed (no connection, timeout) and the response otherwise, whatever its status.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BestHTTP
{
	public enum HTTPMethods
	{
		Get,
		Post,
	}

	public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

	public class HTTPRequest
	{
		static readonly HttpClient s_client = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(20) })
		{
			Timeout = Timeout.InfiniteTimeSpan,
		};

		/// <summary>Whole request, connection and body included.</summary>
		static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(60);

		readonly Uri m_uri;
		readonly HTTPMethods m_method;
		readonly OnRequestFinishedDelegate m_callback;
		readonly List<KeyValuePair<string, string>> m_headers = new List<KeyValuePair<string, string>>();
		int m_sent;

		/// <summary>A GET request; callback gets the result on the main thread.</summary>
		public HTTPRequest(Uri uri, OnRequestFinishedDelegate callback)
		{
			m_uri = uri;
			m_method = HTTPMethods.Get;
			m_callback = callback;
		}

		/// <summary>A request with no callback: the answer is dropped.</summary>
		public HTTPRequest(Uri uri, HTTPMethods methodType)
		{
			m_uri = uri;
			m_method = methodType;
		}

		/// <summary>Body sent as is.</summary>
		public byte[] RawData { get; set; }

		/// <summary>Adds a header value (a name may be added more than once).</summary>
		public void AddHeader(string name, string value) { m_headers.Add(new KeyValuePair<string, string>(name, value)); }

		/// <summary>Starts the request (once; later calls do nothing) and returns at once.</summary>
		public HTTPRequest Send()
		{
			if (Interlocked.Exchange(ref m_sent, 1) != 0)
				return this;
			// Headers and body are read now, on the caller's thread.
			var message = BuildMessage();
			var callback = m_callback;
			var generation = callback != null ? HTTPUpdateDelegator.EnsureInstance() : 0;
			Task.Run(async () =>
			{
				HTTPResponse response = null;
				try
				{
					using (var cts = new CancellationTokenSource(s_timeout))
					using (message)
					using (var answer = await s_client.SendAsync(message, cts.Token).ConfigureAwait(false))
					{
						var data = await answer.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
						response = new HTTPResponse((int)answer.StatusCode, data);
					}
				}
				catch (Exception)
				{
					response = null;
				}
				if (callback != null)
					HTTPUpdateDelegator.Post(generation, () => callback(this, response));
			});
			return this;
		}

		HttpRequestMessage BuildMessage()
		{
			var message = new HttpRequestMessage(m_method == HTTPMethods.Post ? HttpMethod.Post : HttpMethod.Get, m_uri);
			if (RawData != null)
				message.Content = new ByteArrayContent(RawData);
			foreach (var header in m_headers)
			{
				if (message.Headers.TryAddWithoutValidation(header.Key, header.Value))
					continue;
				// Content headers (Content-Type...) go with the body; without a body they are dropped.
				if (message.Content != null)
				{
					message.Content.Headers.Remove(header.Key);
					message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
				}
			}
			return message;
		}
	}
}
