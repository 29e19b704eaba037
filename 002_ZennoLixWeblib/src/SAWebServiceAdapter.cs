/*
 * Sends one HTTP request built from an SAWSRequest and turns the JSON reply into a typed result.
 * SendRequestAsync blocks its caller while SendAsync runs on a thread-pool worker, so callers such
 * as IsAccountExist get back a finished SAWSResponse. A failure anywhere from connecting to
 * parsing the JSON is caught, traced and returned in Error rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace ZennoLix.Weblib
{
	/// <summary>
	/// The HTTP core of every web-service adapter: sends one SAWSRequest and reads the reply into
	/// TResponse.
	/// </summary>
	public abstract class SAWebServiceAdapter<TRequestData, TResponse>
	{
		public class SAWSResponse
		{
			/// <summary>
			/// Zero when no reply came; Error then tells why.
			/// </summary>
			public HttpStatusCode StatusCode { get; internal set; }
			public bool IsSuccess { get { return StatusCode.IsSuccess(); } }
			public TResponse Data { get; internal set; }
			public Exception Error { get; internal set; }
		}

		/// <summary>
		/// Sends the request on a worker and gives its reply once it has come.
		/// </summary>
		protected internal static SAWSResponse SendRequestAsync(SAWSRequest request, TRequestData requestData, string payload)
		{
			// Task.Run keeps SendAsync's continuations off the caller's synchronization context,
			// so blocking here on a UI thread does not deadlock.
			return Task.Run(() => SendAsync(request, requestData, payload)).GetAwaiter().GetResult();
		}

		private static async Task<SAWSResponse> SendAsync(SAWSRequest request, TRequestData requestData, string payload)
		{
			var result = new SAWSResponse();
			string content = null;
			var uri = new UriBuilder(request.Protocol, request.Host, request.Port, request.RequestUri);
			if (!string.IsNullOrEmpty(request.QueryString))
			{
				uri.Query = request.QueryString;
			}
			try
			{
				// With UseCookies off, the handler keeps no cookie container, so the Cookie header
				// built below is what gets sent.
				using (var client = new HttpClient(new HttpClientHandler() { UseCookies = false }))
				using (var message = new HttpRequestMessage(request.Method, uri.Uri))
				{
					// Without a WaitTimeout, the default constant is read as milliseconds.
					client.Timeout = request.WaitTimeout ?? TimeSpan.FromMilliseconds(SAWebConstants.DefaultWebRequestTimeout);
					foreach (string mediaType in request.AcceptMediaType ?? Enumerable.Empty<string>())
					{
						message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
					}
					if (request.Cookie != null && request.Cookie.Length > 0)
					{
						// Cookies are joined as name=value pairs; for example, a=1 and b=2 give
						// "a=1; b=2".
						message.Headers.Add("Cookie", string.Join("; ", request.Cookie.Select((c) => c.Key + "=" + c.Value)));
					}
					if (!string.IsNullOrEmpty(request.AuthToken))
					{
						message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.AuthToken);
					}
					if (!string.IsNullOrEmpty(request.APPID))
					{
						message.Headers.Add("APPID", request.APPID);
					}
					if (payload != null)
					{
						message.Content = new StringContent(payload, Encoding.UTF8, request.PayloadMediaType);
					}
					using (HttpResponseMessage response = await client.SendAsync(message).ConfigureAwait(false))
					{
						// HttpClient does not throw on error codes, so a 404 keeps its status here
						// and its body is still parsed below.
						result.StatusCode = response.StatusCode;
						content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					}
				}
				// An empty body leaves Data at TResponse's default.
				if (!string.IsNullOrEmpty(content))
				{
					result.Data = SAWebHelper.DeserializeFromJson<TResponse>(content);
				}
			}
			catch (Exception ex)
			{
				// If the reply arrived and only its JSON failed to parse, StatusCode already holds
				// the real code. In that case IsSuccess can be true while Error is set; otherwise
				// StatusCode stays zero.
				result.Error = ex;
				Trace.WriteLine(typeof(TResponse).GetFullName() + " from " + uri.Uri + " failed: " + SAWebHelper.GetExceptionMessages(ex).GetSubString());
			}
			return result;
		}
	}
}
