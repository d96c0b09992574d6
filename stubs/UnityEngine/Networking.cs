// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// UnityWebRequest: a real HTTP GET on a background task; a downloaded image becomes a blank texture
// of the image's size.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	public class DownloadHandler
	{
		internal byte[] m_data;
		internal volatile bool m_done;
	}

	public sealed class DownloadHandlerTexture : DownloadHandler
	{
		Texture2D m_texture;

		/// <summary>A blank texture with the downloaded PNG's size (2x2 otherwise); null before the download ends.</summary>
		public Texture2D texture
		{
			get
			{
				if (m_texture == null && m_done)
				{
					m_texture = new Texture2D(2, 2);
					m_texture.LoadImage(m_data);
				}
				return m_texture;
			}
		}
	}

	internal sealed class WebRequestOperation : AsyncOperation
	{
		internal UnityWebRequest m_request;

		internal override bool IsDoneInternal() { return m_request.isDone; }
	}

	/// <summary>Send starts the GET on a background task; isDone turns true when the response (or the failure) has arrived.</summary>
	public class UnityWebRequest : IDisposable
	{
		static readonly HttpClient s_client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

		readonly string m_url;
		readonly DownloadHandler m_handler;
		Task m_task;
		volatile bool m_done;
		volatile string m_error;

		UnityWebRequest(string url, DownloadHandler handler)
		{
			m_url = url;
			m_handler = handler;
		}

		public static UnityWebRequest GetTexture(string uri) { return new UnityWebRequest(uri, new DownloadHandlerTexture()); }

		public DownloadHandler downloadHandler { get { return m_handler; } }

		public bool isDone { get { return m_done; } }

		public bool isError { get { return m_done && m_error != null; } }

		public string error { get { return m_error; } }

		public AsyncOperation Send()
		{
			var op = new WebRequestOperation { m_request = this };
			if (m_task != null)
				return op;
			var handler = m_handler;
			var url = m_url;
			m_task = Task.Run(async () =>
			{
				try
				{
					using (var response = await s_client.GetAsync(url).ConfigureAwait(false))
					{
						handler.m_data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
						if (!response.IsSuccessStatusCode)
							m_error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
					}
				}
				catch (Exception e)
				{
					m_error = e is TaskCanceledException ? "Request timeout" : "Cannot connect to destination host: " + e.Message;
				}
				finally
				{
					handler.m_done = true;
					m_done = true;
				}
			});
			return op;
		}

		public void Dispose() { }
	}
}
