/*
 * Wraps one HttpClient to talk to a JSON web API. Each public verb builds an HttpRequestMessage
 * and hands it to RunRequest, then deserialises the body, saves it to a temp file, returns it as a
 * stream, or ignores it. RunRequest adds the User-Agent header and, when Credentials holds a
 * token, an Authorization header. It turns transport failures and non-success statuses into
 * ApiException, the latter through HandleBadResponse. UserAgent and Credentials are read at send
 * time, so setting them after construction affects later requests.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Yak
{
	public class Connection
	{
		private static readonly Uri _defaultYakApiUrl = YakClient.YakApiUrl;

		/// <summary>
		/// One client serves every request, and the constructor overwrites its BaseAddress, so
		/// relative uris passed to the verbs resolve against BaseAddress.
		/// </summary>
		private readonly HttpClient _client;

		public Connection() : this(_defaultYakApiUrl)
		{
		}

		public Connection(Uri baseAddress) : this(baseAddress, new HttpClient())
		{
		}

		/// <summary>
		/// The chained constructor runs first and sets the version-based agent; a non-null
		/// productInformation then replaces it, a null one leaves it.
		/// </summary>
		public Connection(ProductHeaderValue productInformation, Uri baseAddress, HttpClient client) : this(baseAddress, client)
		{
			if (productInformation != null)
			{
				UserAgent = Yak.Helpers.UserAgent.FormatUserAgent(productInformation);
			}
		}

		public Connection(Uri baseAddress, HttpClient client)
		{
			BaseAddress = baseAddress;
			UserAgent = "Yak " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			_client = client;
			// The passed-in client is changed in place, so any other user of that same instance
			// sees this base address too.
			_client.BaseAddress = BaseAddress;
		}

		public async Task<T> Get<T>(Uri uri)
		{
			HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, uri);
			req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			HttpResponseMessage resp = await RunRequest(req).ConfigureAwait(false);
			string json_response = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
			// Non-success statuses have already thrown inside RunRequest, so only successful
			// bodies reach the deserialiser.
			return JsonConvert.DeserializeObject<T>(json_response);
		}

		public async Task<string> GetAsset(Uri uri)
		{
			HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, uri);
			req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
			HttpResponseMessage resp = await RunRequest(req).ConfigureAwait(false);
			// GetTempFileName creates an empty file on disk; the caller receives its path and has
			// to delete it.
			string temp_file = Path.GetTempFileName();
			await resp.Content.ReadAsFileAsync(temp_file, true).ConfigureAwait(false);
			return temp_file;
		}

		public async Task<Stream> GetAsStream(Uri uri)
		{
			HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, uri);
			HttpResponseMessage resp = await RunRequest(req).ConfigureAwait(false);
			// Null comes back when there is no content or the Content-Length header is exactly
			// zero; a missing length header still returns the stream.
			if (resp.Content == null)
			{
				return null;
			}
			if (resp.Content.Headers.ContentLength == 0)
			{
				return null;
			}
			return await resp.Content.ReadAsStreamAsync();
		}

		public async Task Post(Uri uri, string filename)
		{
			// The file must stay open until RunRequest finishes, because the StreamContent reads
			// from it during sending; it goes out under the form field "package" with the file's
			// base name.
			using (FileStream stream = File.OpenRead(filename))
			{
				HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, uri);
				MultipartFormDataContent content = new MultipartFormDataContent();
				content.Add(new StreamContent(stream), "package", Path.GetFileName(filename));
				req.Content = content;
				await RunRequest(req).ConfigureAwait(false);
			}
		}

		public async Task Put(Uri uri)
		{
			HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Put, uri);
			await RunRequest(req).ConfigureAwait(false);
		}

		public async Task Delete(Uri uri)
		{
			HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Delete, uri);
			await RunRequest(req).ConfigureAwait(false);
		}

		public Uri BaseAddress
		{
			get;
			private set;
		}

		public string UserAgent
		{
			get;
			set;
		}

		public Credentials Credentials
		{
			get;
			set;
		}

		private async Task<HttpResponseMessage> RunRequest(HttpRequestMessage request)
		{
			// Every verb creates a fresh request, so adding the header here never duplicates it.
			request.Headers.Add("User-Agent", this.UserAgent);
			// add auth header
			if (this.Credentials != null && this.Credentials.Token != null)
			{
				// The scheme is the literal "token", giving a header such as "Authorization: token
				// abc".
				request.Headers.Authorization = new AuthenticationHeaderValue("token", this.Credentials.Token);
			}
			HttpResponseMessage response = null;
			// This source is never cancelled, so a TaskCanceledException carrying a different
			// token is treated as the HttpClient timing out.
			CancellationTokenSource cts = new CancellationTokenSource();
			try
			{
				response = await _client.SendAsync(request, cts.Token).ConfigureAwait(false);
			}
			catch (System.Net.WebException ex)
			{
				// not sure why these don't get transformed into HttpRequestExceptions
				throw new ApiException(ex.Message, ex);
			}
			catch (HttpRequestException rex)
			{
				// A WebException wrapped inside the HttpRequestException is unwrapped, so its own
				// message becomes the ApiException message.
				if (rex.InnerException != null && rex.InnerException is System.Net.WebException)
				{
					System.Net.WebException ex = (rex.InnerException as System.Net.WebException);
					throw new ApiException(ex.Message, ex);
				}
				throw new ApiException(rex.Message, rex);
			}
			catch (TaskCanceledException tex)
			{
				if (tex.CancellationToken != cts.Token)
				{
					throw new ApiException(string.Format("The {0} request timed out.", request.Method));
				}
			}
			catch (ArgumentException aex)
			{
				throw new ApiException(aex.Message);
			}
			// HandleBadResponse throws on every path for a non-success status, so the method only
			// ever returns successful responses.
			if (!response.IsSuccessStatusCode)
			{
				HandleBadResponse(response);
			}
			return response;
		}

		private static void HandleBadResponse(HttpResponseMessage response)
		{
			if (response.IsSuccessStatusCode)
			{
				return;
			}

			if (response.Content == null)
			{
				throw new ApiException(string.Format("API returned {0} but no content", (int)response.StatusCode));
			}

			// json error response
			string content = response.Content.ReadAsStringAsync().Result;
			try
			{
				// A 404 body that deserialises to an ApiError with message "Not Found" becomes
				// ApiException("Not Found", 404). A body of "null" gives null and the no-content
				// message, and text that is not JSON reaches the catch below with the raw body
				// quoted.
				ApiError error = JsonConvert.DeserializeObject<ApiError>(content);
				if (error == null)
				{
					throw new ApiException(string.Format("API returned {0} but no content", (int)response.StatusCode));
				}
				throw new ApiException(error.Message, (int)response.StatusCode);
			}
			catch (JsonReaderException jex)
			{
				throw new ApiException(string.Format("API returned {0} but the error couldn't be deserialised: \"{1}\"", (int)response.StatusCode, content), jex);
			}
		}
	}

	/// <summary>
	/// Holds the token that RunRequest sends as the Authorization header; it can only be set
	/// through the constructor.
	/// </summary>
	public class Credentials
	{
		public Credentials(string token)
		{
			this.Token = token;
		}

		public string Token
		{
			get;
			private set;
		}
	}
}
