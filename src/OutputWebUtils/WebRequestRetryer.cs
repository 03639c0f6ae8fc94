using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace OutputWebUtils
{
    static class WebRequestRetryer
    {
        /// <summary>
        /// Five attempts per cycle; after the last one the user is asked whether to start a new
        /// cycle.
        /// </summary>
        private const int MaxRetries = 5;
        private static bool _shouldRetry;
        private static string _errorTitle;
        private static string _errorBody;
        
        public static void SetErrorText(string title, string body)
        {
            _errorTitle = title;
            _errorBody = body;
        }

        /// <summary>
        /// Thread id of the request that owns the retry prompt, or -1 when no thread does.
        /// </summary>
        private static int _masterThreadId = -1;
        private static readonly object ThreadLock = new object();

        public static async Task<HttpResponseMessage> DoRequestAsync(Task<HttpResponseMessage> request, CancellationToken cancelToken)
        {
            // Awaiting an already started task again returns the same result or fault, so a retry
            // here does not send the request a second time.
            return await DoRequestAsync(async () => await request, cancelToken);
        }

        /// <summary>
        /// Calls request for each try, so a failed request is sent again.
        /// </summary>
        public static async Task<HttpResponseMessage> DoRequestAsync(Func<Task<HttpResponseMessage>> request, CancellationToken cancelToken)
        {
            // The id of the thread that started the request stands for it throughout: an await can
            // resume on another thread.
            var threadId = Environment.CurrentManagedThreadId;
            for (int count = 0; count < MaxRetries; count++)
            {
                var isLastTry = count == MaxRetries - 1;
                try
                {
                    var message = await request();
                    ReleasePrompt(threadId); //reset after success
                    return message;
                }
                catch (HttpRequestException)
                {
                    if (!isLastTry)
                    {
                        // Delay doubles per attempt plus up to one second of jitter: count 2 waits
                        // 4000 to 5000 ms. WhenAny ends the wait on a cancel without throwing, so
                        // the check below returns null.
                        await Task.WhenAny(Task.Delay((1 << count) * 1000 + new Random().Next(1001), cancelToken));//exponential back-off
                    }
                }
                catch (TaskCanceledException)
                {
                    //do not attempt again if user cancels out of flow
                    if (!cancelToken.IsCancellationRequested && !isLastTry)
                    {
                        await Task.WhenAny(Task.Delay((1 << count) * 1000 + new Random().Next(1001), cancelToken));//exponential back-off
                    }
                }
                catch
                {
                    // Any other exception ends the current cycle and goes straight to the prompt.
                    isLastTry = true;
                    //some kind of syncronization issue, stop trying
                }

                if (cancelToken.IsCancellationRequested)
                {
                    return null;
                }

                if (isLastTry)
                {
                    ShowOrWaitForErrorMessageBox(threadId);
                    if (_shouldRetry)
                    {
                        // The loop increment runs next, so a new cycle starts from count 0 and
                        // holds five attempts.
                        count = -1; //restart the retry cycle
                    }
                    else
                    {
                        // A No ends this request's hold on the prompt, so a later failure asks again.
                        ReleasePrompt(threadId);
                        return null;
                    }
                }
            }

            return null;
        }

        private static void ShowOrWaitForErrorMessageBox(int threadId)
        {
            lock (ThreadLock)
            {
                // Only the owning thread, or the first thread when none owns it, shows the prompt;
                // other threads read the last answer in _shouldRetry.
                if (_masterThreadId == -1 || _masterThreadId == threadId)
                {
                    _masterThreadId = threadId; //taking ownership of the prompt box
                    _shouldRetry = System.Windows.MessageBox.Show(_errorBody, _errorTitle, System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes;
                }
            }
        }

        /// <summary>
        /// Frees the prompt when the given thread owns it, under the lock the prompt is taken with.
        /// </summary>
        private static void ReleasePrompt(int threadId)
        {
            lock (ThreadLock)
            {
                if (_masterThreadId == threadId)
                {
                    _masterThreadId = -1;
                }
            }
        }
    }
}
