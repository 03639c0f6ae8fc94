/*
 * Contract for a disposable HTTP helper that attaches an access token, sends GET requests, and
 * exposes its HttpClient.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace OutputWebUtils
{
    public interface IRequestHelper : IDisposable
    {
        void AuthenticateRequests(string accessToken);

        Task<string> SendGetRequestAsync(string endpoint);

        HttpClient GetHttpClient();

        Task<HttpResponseMessage> SendGetRequestResponseMessageAsync(string endpoint);
    }
}
