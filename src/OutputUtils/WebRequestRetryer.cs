using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace OutputUtils
{
	/// <summary>
	/// Tries retrieves a WebRequest result and retries with exponential back-off in the event of a network error.
	/// Shows a dialog asking for the user if errors persist after max retries.
	/// </summary>
	/// <remarks>
	/// Not designed for make an unlimited number of concurrent network requests, though
	/// it should be safe to make multiple concurrent requests. 
	/// As soon as an error message box appears all threads either block until "No" has been clicked
	/// on the message box or continue to request. 
	/// </remarks>
	internal static class WebRequestRetryer
	{
		/// <summary>
		/// Each cycle makes at most five tries before the user is asked.
		/// </summary>
		private const int MaxRetries = 5;
		private static bool _shouldRetry;
		private static string _errorTitle;
		private static string _errorBody;
		private static int _masterThreadId = -1;
		private static readonly object ThreadLock = new object();

		/// <summary>
		/// Note: Error dialog is only shown on non UI thread.
		/// </summary>
		public static void SetErrorText(string title, string body)
		{
			_errorTitle = title;
			_errorBody = body;
		}

		/// <summary>
		/// Tries to get an http web request. If it fails, exponentially back-off with random jitter and try again.
		/// </summary>
		/// <param name="request">Http web request to get result from</param>
		/// <param name="cancelToken">Method will return null when a non-Exception cancel is triggered.</param>
		/// <returns>Http web request</returns>
		public static async Task<HttpResponseMessage> DoRequestAsync(Func<Task<HttpResponseMessage>> request, CancellationToken cancelToken)
		{
			// The id of the thread that started the request stands for it throughout: an await
			// can resume on another thread.
			var threadId = Environment.CurrentManagedThreadId;
			int count = 0;
			// Resetting count to 0 after a Yes starts a fresh cycle, so the loop ends only on
			// success, cancellation or a No.
			while (count < MaxRetries)
			{
				bool isLastTry = count == MaxRetries - 1;
				try
				{
					var response = await request().ConfigureAwait(false);
					// No exceptions means success, done!
					// Clear master thread ID so that next time, user will be prompted in show method.
					// Only the request that showed the dialog clears this; other requests leave it
					// as it is.
					ReleasePrompt(threadId);

					return response;
				}
				catch (HttpRequestException)
				{
					if (!isLastTry)
					{
						// Waits 2^count seconds plus up to one second of jitter: tries 0 to 3 wait
						// 1, 2, 4 and 8 seconds plus jitter. WhenAny ends the wait on a cancel
						// without throwing, so the check below returns null.
						await Task.WhenAny(Task.Delay((1 << count) * 1000 + new Random().Next(1001), cancelToken));
					}
				}
				catch (TaskCanceledException)
				{
					// TaskCanceledException is thrown by HttpClient for timeouts but HttpWebRequest just
					// returns null after an internal error is handled, so we catch and retry.
					// Ignore TaskCanceledException if thrown due to a user cancel, not a timeout.
					if (!cancelToken.IsCancellationRequested && !isLastTry)
					{
						await Task.WhenAny(Task.Delay((1 << count) * 1000 + new Random().Next(1001), cancelToken));
					}
				}
				catch
				{
					// Any other exception type is not transient
					isLastTry = true;
				}

				// Checked before prompting, so a cancelled request returns null without a dialog.
				if (cancelToken.IsCancellationRequested)
				{
					return null;
				}

				if (isLastTry)
				{
					// Blocks the calling thread until the user answers, or until another thread's
					// dialog closes.
					ShowOrWaitForErrorMessageBox(threadId);

					// Another thread may have set the shared answer, so this reads that result
					// instead of asking again.
					if (_shouldRetry)
					{
						// The increment below makes the new cycle start from 0, with five tries.
						count = -1;
					}
					else
					{
						// A No ends this request's hold on the dialog, so a later failure asks again.
						ReleasePrompt(threadId);
						return null;
					}
				}
				count++;
			}

			return null;
		}

		/// <summary>
		/// Method is designed so that the first thread to call it shows the message box immediately with the 
		/// user determining if requests should continue to retry or not. Results will be used by all threads.
		/// Any threads who call while the first thread is still processing will block until first thread is complete 
		/// and then proceed with the same result. Any threads that call after the result was determined will show
		/// a new message box and a user will be able to determine a new result.
		/// </summary>
		private static void ShowOrWaitForErrorMessageBox(int threadId)
		{
			// LOCK, only one thread may be showing MessageBox at a time
			lock (ThreadLock)
			{
				// Only show message box if it's the first one or the same thread as first one (nested call)
				if (_masterThreadId == -1 || _masterThreadId == threadId)
				{
					// Master will keep the same thread ID even if nested message box appears
					_masterThreadId = threadId;

					// _shouldRetry is used by all competing threads
					_shouldRetry = MessageBox.Show(_errorBody, _errorTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
				}
			}
		}

		/// <summary>
		/// Frees the dialog when the given thread owns it, under the lock the dialog is taken with.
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
