/*
 * A disposable helper that applies an access token to requests and sends GET requests, returning
 * either a string or the full response message.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace OutputUtils
{
	public interface IRequestHelper : IDisposable
	{
		void AuthenticateRequests(string accessToken);

		Task<string> SendGetRequestAsync(string endpoint);

		HttpClient GetHttpClient();

		Task<HttpResponseMessage> SendGetRequestResponseMessageAsync(string endpoint);
	}
}
