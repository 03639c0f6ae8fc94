/*
 * Runs one Drive import. It makes sure the user is signed in and shows the modal Drive file
 * browser. On Import it downloads the chosen items for the listener, and on Sign Out it clears the
 * sign-in and runs the whole flow again. ImportDialog exposes the open browser and is null once
 * the flow ends.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

using GoogleDrive.Windows;
using TechSmith.ExtensibilityFramework.Plugins;
using TechSmith.ExtensibilityFramework.Plugins.Import;

namespace GoogleDrive
{
    internal sealed class GoogleDriveImport : TechSmithImport
    {
        public static FileSystemUI.FileSystemFileDialog ImportDialog { get; private set; }

        public GoogleDriveImport(TechSmithPlugin plugin, TechSmith.ExtensibilityFramework.IAppContextProvider appContextProvider, string moduleId) : base(plugin, appContextProvider, moduleId)
        {
            PreferencesManager.Initialize(SettingsDirectory);
        }

        public override async Task ImportFilesAsync(IImportListener listener)
        {
            // Sign-in is asked for only when not already authenticated; a refused or failed
            // sign-in ends the import with nothing passed to the listener.
            if (!OAuthHelper.Instance.IsAuthenticated && !GoogleDriveOutput.AccountSignIn(PluginContext.GetParentWindowHwnd(), true, PluginContext.GetProductDisplayName()))
            {
                return;
            }

            RequestManager.Reset();
            ImportDialog = new FileSystemUI.FileSystemFileDialog(DriveFileManager.Instance, PreferencesManager.Preferences.UserEmail, "", true);
            new WindowInteropHelper(ImportDialog).Owner = PluginContext.GetParentWindowHwnd();
            // Each time the dialog becomes visible, it is activated so it comes to the front.
            ImportDialog.IsVisibleChanged += (_, e) =>
            {
                if ((bool)e.NewValue)
                {
                    ImportDialog.Activate();
                    ImportDialog.BringIntoView();
                }
            };
            // Blocks until the dialog closes; Result then tells which choice ended it.
            ImportDialog.ShowDialog();
            
            switch (ImportDialog.Result)
            {
                case FileSystemUI.FileSystemFileDialog.FileDialogResult.Import:
                {
                    await new DriveFileDownloader(ImportDialog.ViewModel.SelectedItems, listener).StartFileDownload(PluginContext.GetParentWindowHwnd());
                    break;
                }
                case FileSystemUI.FileSystemFileDialog.FileDialogResult.SignOut:
                {
                    OAuthHelper.Instance.SignOut();
                    // Starts again from the sign-in check; this call returns only after that
                    // nested run ends.
                    await ImportFilesAsync(listener);
                    break;
                }
                case FileSystemUI.FileSystemFileDialog.FileDialogResult.Cancel:
                default:
                    break;
            }

            ImportDialog = null;
        }
    }
}
