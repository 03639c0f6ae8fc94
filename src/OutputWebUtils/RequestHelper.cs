using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace OutputWebUtils
{
    public sealed class RequestHelper : IRequestHelper, IDisposable
    {
        private readonly HttpClient _client;
        private readonly CancellationTokenSource _cancellationTokenSource;
        
        private readonly List<Task> _activeRequests = new List<Task>();
        private readonly object _activeRequestsLock = new object();
        private readonly ManualResetEvent _requestsAllFinishedSignal = new ManualResetEvent(false);

        private bool _disposed;

        public RequestHelper()
        {
            _client = new HttpClient();
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public void Dispose()
        {
            // A second call has nothing left to release.
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            _cancellationTokenSource.Cancel();

            // A zero timeout only tests the signal; if requests are still running, disposal moves
            // off the calling thread.
            if (!_requestsAllFinishedSignal.WaitOne(0))
            {
                // If it is still waiting for a request to finish, dispose in a separate task when all requests finish
                Task.Run(() => DisposeWhenReady());
                return;
            }

            DisposeWhenReady();
        }

        public HttpClient GetHttpClient()
        {
            return _client;
        }

        public HttpResponseMessage LastHttpResponseMessageError { get; private set; }

        private void DisposeWhenReady()
        {
            // Waits at most five seconds for running requests before disposing the client under
            // them. The signal is kept while one still runs, as it sets the signal when it ends.
            if (_requestsAllFinishedSignal.WaitOne(5000))
            {
                _requestsAllFinishedSignal.Dispose();
            }
            _cancellationTokenSource?.Dispose();
            _client?.Dispose();
        }

        // Authorization based requests are made for a ton of different purposes, so the calling code must determine when to clear authentication.
        public void AuthenticateRequests(string accessToken)
        {
            if (_disposed)
            {
                return;
            }

            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        public void ClearAuthentication()
        {
            if (_disposed)
            {
                return;
            }

            _client.DefaultRequestHeaders.Authorization = null;
        }

        private async Task<HttpResponseMessage> DoRequestAsync(Func<Task<HttpResponseMessage>> sendRequest)
        {
            // Returns null when the request is cancelled or the user declines to retry, so callers
            // check for null. Each try calls sendRequest, so a failed request is sent again.
            var request = WebRequestRetryer.DoRequestAsync(sendRequest, _cancellationTokenSource.Token);

            // Reset and set under the lock that adds and removes requests, so a concurrent
            // completion cannot leave the signal set while this one runs.
            lock (_activeRequestsLock)
            {
                _requestsAllFinishedSignal.Reset();
                _activeRequests.Add(request);
            }

            var response = await request;
            
            lock (_activeRequestsLock)
            {
                _activeRequests.Remove(request);
                if (_activeRequests.Count == 0)
                {
                    _requestsAllFinishedSignal.Set();
                }
            }

            return response;
        }

        public async Task<string> SendPostRequestAsync(string endpoint, HttpContent content)
        {
            if (_disposed)
            {
                return string.Empty;
            }

            // Each try sends its own copy of the body: the client may dispose a content it has sent.
            var body = await content.ReadAsByteArrayAsync();
            using var responseMessage = await DoRequestAsync(() => _client.PostAsync(endpoint, new ByteArrayContent(body) { Headers = { ContentType = content.Headers.ContentType } }, _cancellationTokenSource.Token));

            if (responseMessage?.IsSuccessStatusCode == true)
            {
                return await responseMessage.Content.ReadAsStringAsync();
            }
            else
                return string.Empty;
        }

        public async Task<HttpResponseMessage> SendGetRequestResponseMessageAsync(string endpoint)
        {
            if (_disposed)
            {
                return null;
            }

            return await DoRequestAsync(() => _client.GetAsync(endpoint, _cancellationTokenSource.Token));
        }

        public async Task<string> SendGetRequestAsync(string endpoint)
        {
            if (_disposed)
            {
                return string.Empty;
            }

            // A blank message stands in while the request runs; it is replaced by the failed
            // response, or null, if the request fails.
            LastHttpResponseMessageError = new HttpResponseMessage();
            var responseMessage = await DoRequestAsync(() => _client.GetAsync(endpoint, _cancellationTokenSource.Token));

            if (responseMessage?.IsSuccessStatusCode == true)
            {
                return await responseMessage.Content.ReadAsStringAsync();
            }

            LastHttpResponseMessageError = responseMessage;
            return string.Empty;
        }

        public async Task<string> SendPutRequestAsync(string endpoint, byte[] bytes, Int64 from, Int64 to, Int64 total)
        {
            if (_disposed)
            {
                return string.Empty;
            }

            // from and to are inclusive byte offsets of this chunk within total bytes. Each try
            // sends a content of its own.
            using var responseMessage = await DoRequestAsync(() =>
            {
                var content = new ByteArrayContent(bytes);
                content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, total);
                return _client.PutAsync(endpoint, content, _cancellationTokenSource.Token);
            });

            if (responseMessage?.IsSuccessStatusCode == true)
            {
                return await responseMessage.Content.ReadAsStringAsync();
            }

            return string.Empty;
        }

        public async Task SendDeleteRequestAsync(string endpoint)
        {
            if (_disposed)
            {
                return;
            }

            (await DoRequestAsync(() => _client.DeleteAsync(endpoint, _cancellationTokenSource.Token)))?.Dispose();
        }

        public async Task<Stream> DownloadFileAsync(string endpoint, Int64 from, Int64 to)
        {
            if (_disposed)
            {
                return null;
            }

            // The Range header goes on this request alone, not on the shared client defaults, so
            // concurrent requests do not carry it.
            var responseMessage = await DoRequestAsync(() => _client.SendAsync(new HttpRequestMessage(HttpMethod.Get, endpoint)
            {
                Headers = { Range = new RangeHeaderValue(from, to) }
            }, _cancellationTokenSource.Token));

            if (responseMessage?.IsSuccessStatusCode == true)
            {
                return await responseMessage.Content.ReadAsStreamAsync();
            }

            return null;
        }
    }
}
