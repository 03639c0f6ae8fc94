using Google.Apis.Requests;
using GoogleDrive.Properties;
using TechSmith.ExtensibilityFramework;

namespace GoogleDrive
{
    /// <summary>
    /// Runs Drive requests. When one fails the user is asked whether to retry; after a no, later
    /// failures throw at once until Reset is called.
    /// </summary>
    internal static class RequestManager
    {
        private static readonly object RetryLock = new object();
        private static bool _retryDeclined;
        private static IPluginContext _pluginContext;

        public static void SetPluginContext(IPluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public static void Reset()
        {
            _retryDeclined = false;
        }

        public static T DoRequest<T>(ClientServiceRequest<T> request)
        {
            while (true)
            {
                try
                {
                    return request.Execute();
                }
                catch
                {
                    lock (RetryLock)
                    {
                        if (_retryDeclined || !AskToRetry())
                        {
                            _retryDeclined = true;
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the question on the UI thread; true when the user chose Retry.
        /// </summary>
        private static bool AskToRetry()
        {
            return GoogleDriveOutput.UIThreadDispatcher.Invoke(() => ErrorMessageBox.ShowMessageBox(
                $"{_pluginContext?.GetProductDisplayName()} - {Resources.ERROR_FORM_TITLE_COMMUNICATING}",
                Resources.ERROR_DRIVE_COMMUNICATING_HEADER_TEXT,
                Resources.ERROR_DRIVE_COMMUNICATING_SUB_TEXT,
                true,
                Resources.BUTTON_TEXT_RETRY));
        }
    }
}
