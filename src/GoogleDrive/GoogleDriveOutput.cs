/*
 * Exposes Google Drive as an output module. The constructor sets up preferences and the request
 * context, and the module offers menu items for account sign-in and options. PrepareOutputAsync
 * signs the user in if needed, then either shows the settings dialog or selects the TechSmith
 * folder and takes the suggested name directly. OutputAsync then uploads the first file on a
 * background thread, using the name stored in preferences. Windows are shown through the
 * application dispatcher, and the open settings dialog is kept in a static field so that
 * HasOpenWindow and CloseAllWindows can reach it.
 */
using PluginResources = GoogleDrive.Properties.Resources;
using GoogleDrive.Windows;
using OutputCommon.UI;
using OutputUtils;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using TechSmith.ExtensibilityFramework;
using TechSmith.ExtensibilityFramework.Plugins;
using TechSmith.ExtensibilityFramework.Plugins.Output;

namespace GoogleDrive
{
    internal sealed class GoogleDriveOutput : TechSmithOutput
    {
        public const string TechSmithFolderName = "TechSmith";
        private static PluginDialog _outputDialog;

        public GoogleDriveOutput(TechSmithPlugin plugin, IAppContextProvider appContextProvider, string moduleId) : base(plugin, appContextProvider, moduleId)
        {
            // Preferences and the request context are set up once per instance, before ShowOptions
            // or an output reads them.
            PreferencesManager.Initialize(this.SettingsDirectory);
            RequestManager.SetPluginContext(this.PluginContext);
        }

        public override bool CanCancel => true;
        public override bool CanReportProgress => true;
        public override bool CanShowOptions => true;
        public override bool HasMenu => true;
        public static Dispatcher UIThreadDispatcher => Application.Current.Dispatcher;

        public override void ShowOptions()
        {
            PreferencesManager.Read();
            // The sign-in window appears only when the user is not yet authenticated, and the
            // options dialog opens only if sign-in then succeeds.
            if (OAuthHelper.Instance.IsAuthenticated || AccountSignIn(PluginContext.GetParentWindowHwnd(), true, PluginContext.GetProductDisplayName()))
            {
                ShowUploadSettingsDialog(false);
            }
        }

        public override List<IOutputMenuItem> GetMenu()
        {
            return new List<IOutputMenuItem>
            {
                new ButtonOutputMenuItem(PluginResources.UPLOADING_WINDOW_TITLE, null, MenuItemOutputTiming.OnOutput),
                new SeparatorOutputMenuItem(),
                new ButtonOutputMenuItem(PluginResources.MENU_ITEM_ACCOUNT, () => { AccountSignIn(PluginContext.GetParentWindowHwnd(), false, PluginContext.GetProductDisplayName()); }, MenuItemOutputTiming.Always),
                new ButtonOutputMenuItem(PluginResources.MENU_ITEM_OPTIONS, ShowOptions, MenuItemOutputTiming.Always)
            };
        }

        protected override Task<bool> PrepareOutputAsync(string suggestedFileName, IEnumerable<FileMetadata> files, bool promptlessOutput)
        {
            var file = files.FirstOrDefault();
            if (file == null || string.IsNullOrEmpty(file.FilePath))
                return Task.FromResult(false);

            var preferences = PreferencesManager.Preferences;
            if (OAuthHelper.Instance.IsAuthenticated || AccountSignIn(PluginContext.GetParentWindowHwnd(), true, PluginContext.GetProductDisplayName()))
            {
                // Promptless output or a disabled prompt skips the dialog. In that case the folder
                // is chosen without user input and the suggested name is used as is.
                if (!promptlessOutput && preferences.PromptForSettings)
                {
                    if (!ShowUploadSettingsDialog(true, suggestedFileName))
                        return Task.FromResult(false);
                }
                else
                {
                    DriveFileManager.CreateAndSelectTechSmithFolder();
                    preferences.FileName = suggestedFileName;
                }
            }
            // The conditions are checked again instead of relying on the branches above. If
            // sign-in was declined, or the suggested name was empty, this returns false.
            return Task.FromResult(OAuthHelper.Instance.IsAuthenticated && !string.IsNullOrEmpty(preferences.FileName) && !string.IsNullOrEmpty(preferences.UploadFolderId));
        }

        protected override async Task<OutputResultInfo> OutputAsync(IEnumerable<FileMetadata> files, IOutputListener listener, CancellationToken cancelToken)
        {
            return await UtilityMethods.CallOnBackgroundThreadAsync(() => Output(files, listener, cancelToken));
        }

        private OutputResultInfo Output(IEnumerable<FileMetadata> files, IOutputListener listener, CancellationToken cancelToken)
        {
            // Only the first file is uploaded, and it is stored under the name held in preferences
            // rather than its own path name.
            var file = files.First();
            return Uploader.Upload(file.FilePath, PreferencesManager.Preferences.FileName, file.Format, listener, cancelToken);
        }

        public static bool AccountSignIn(nint parentHandle, bool autoclose, string productName)
        {
            // Regardless, we need to show the window, and that must be done from the UI thread
            UIThreadDispatcher.Invoke(() =>
            {
                AccountWindow accountWindow = new AccountWindow(autoclose, productName);
                new WindowInteropHelper(accountWindow).Owner = parentHandle;
                accountWindow.ShowDialog();
            });
            // This is read after the modal window has closed, so it reports whether sign-in
            // succeeded while the window was open.
            return OAuthHelper.Instance.IsAuthenticated;
        }

        private bool ShowUploadSettingsDialog(bool promptForFileName, string fileName = "")
        {
            var doUpload = false;
            RequestManager.Reset();

            var outputDialogVm = new DriveUploadSettingsVm(promptForFileName, fileName);
            UIThreadDispatcher.Invoke(() =>
            {
                _outputDialog = new PluginDialog(new UploadSettingsDialogContent(outputDialogVm));
                new WindowInteropHelper(_outputDialog).Owner = PluginContext.GetParentWindowHwnd();
                // The Closed handler records the result and clears the static field, so
                // HasOpenWindow turns false once the dialog is gone.
                _outputDialog.Closed += (_, _) =>
                {
                    doUpload = _outputDialog.Result == PluginDialogResult.FirstButtonPressed;
                    _outputDialog = null;
                };
                _outputDialog.ShowDialog();
            });
            // ShowDialog blocks inside the synchronous Invoke, so the Closed handler has already
            // set doUpload by the time this returns.
            return doUpload;
        }

        public static bool HasOpenWindow()
        {
            return _outputDialog != null;
        }

        public static void CloseAllWindows()
        {
            // Closing runs on the dialog's own dispatcher, and when no dialog is open the call
            // does nothing.
            _outputDialog?.Dispatcher.Invoke(() =>
            {
                _outputDialog.Close();
            });
        }
    }
}
