// Stand-in for BestHTTP's HTTPResponse, written for this repository from what the client calls.
// The status and the whole body of an answered request.
using System.Text;

namespace BestHTTP
{
	public class HTTPResponse
	{
		string m_text;

		internal HTTPResponse(int statusCode, byte[] data)
		{
			StatusCode = statusCode;
			Data = data ?? new byte[0];
		}

		public int StatusCode { get; private set; }

		/// <summary>True for a 2xx status or 304 Not Modified.</summary>
		public bool IsSuccess { get { return (StatusCode >= 200 && StatusCode < 300) || StatusCode == 304; } }

		/// <summary>The body (empty when there was none).</summary>
		public byte[] Data { get; private set; }

		/// <summary>The body decoded as UTF-8.</summary>
		public string DataAsText { get { return m_text ?? (m_text = Encoding.UTF8.GetString(Data)); } }
	}
}
