/*
 * Lets the Snagit host upload the current capture to Google Drive and pick Drive files to import,
 * through a COM entry object whose state is all static. InitializeComponent must run first: it
 * stores the host object, wraps its top-level window as the owner for dialogs, captures the UI
 * dispatcher and hooks assembly resolution. Output and menu item 1 both go to DoOutput, which
 * checks the file, starts an async Uploader, makes sure the user is signed in, optionally shows
 * the settings dialog and then begins the upload. Importing shows a Drive file dialog and passes
 * the chosen items to a downloader. The OutputDialog and ImportDialog properties are non-null only
 * while their dialog is open, which HasOpenWindow and CloseAllWindows rely on.
 */
using CommonUtilAssembly;
using GoogleDrive.Properties;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using Newtonsoft.Json;
using SNAGITLib;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WebUtil;
using FileSystemUI;

namespace GoogleDrive
{
    /// <summary>
    /// This is the main entry point for a SnagIt Output Package. There can be only
    /// a single object per package that implements this interface. It must be registered
    /// as COM-Visible.
    /// </summary>
    [ClassInterface( ClassInterfaceType.None )]
    [Guid( "94330D48-EB33-49BB-87F1-AD8C0352C010" )]
    [ComVisible( true )]
    public class CGoogleDrive : MarshalByRefObject, IComponentInitialize, IComponentTerminate, IOutput2, IOutput, IOutputMenu, IPackageOptionsUI, IComponentWantsCategoryPreferences, ISimpleImportFile
    {
        #region IComponentInitialize Members

        // IComponentInit.InitializeComponent
        [ComVisible( true )]
        public void InitializeComponent( object obj, IComponent component, componentInitializeType type )
        {
            _snagIt = obj as ISnagIt;
            CGoogleDrive.SnagitWindow = new CommonUtilAssembly.Win32HWndWrapper(new System.IntPtr(_snagIt.TopLevelHWnd));
            UIThreadDispatcher = Dispatcher.CurrentDispatcher;
            AsyncHelper.SetThreadCultureInfo();
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        //get the assembly directory
        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI, so its path stays escaped (a space appears as %20) until
                // UnescapeDataString turns it back into a real path for GetDirectoryName.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        /// <summary>
        /// Resolves a dependency the host cannot find by loading the same-named DLL from this
        /// assembly's own folder; for example "Newtonsoft.Json, Version=..., Culture=neutral"
        /// becomes AssemblyDirectory\Newtonsoft.Json.dll. The version in the request is ignored,
        /// and returning null leaves the load to fail as it otherwise would.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string assemblyName = new AssemblyName( args.Name ).Name;
            string assemblyFile = Path.Combine( AssemblyDirectory, assemblyName + ".dll" );

            if( !File.Exists( assemblyFile ) )
                return null;

            return Assembly.LoadFrom( assemblyFile );
        }

        #endregion

        #region IComponentTerminate Members

        // IComponentTerminate.TerminateComponent
        [ComVisible( true )]
        public void TerminateComponent( componentTerminateType termType )
        {
        }

        #endregion

        #region IOutputMenu Members

        /// <summary>
        /// The ids 1, 2 and 3 in this menu XML must match the cases in SelectOutputMenuItem; the
        /// first item reuses the upload window title as its label.
        /// </summary>
        [ComVisible( true )]
        public string GetOutputMenuData()
        {
            // ********
            // Hint: In a production Output Package, you should put all your text, menu item
            // names, etc., in a resource DLL in order to make localization easier.
            // ********

            var cmdOutput = Resources.UPLOADING_WINDOW_TITLE;
            var cmdAccount = Resources.MENU_ITEM_ACCOUNT;
            var cmdOptions = Resources.MENU_ITEM_OPTIONS;
            var menu =
                "<menu> " +
                    $"<menuitem label=\"{cmdOutput}\" id=\"1\" />" +
                    "<menuseparator /> " +
                    $"<menuitem label=\"{cmdAccount}\" id=\"2\" /> " +
                    $"<menuitem label=\"{cmdOptions}\" id=\"3\" />" +
                "</menu>";

            return menu;
        }

        #endregion

        [ComVisible( true )]
        public void SetComponentCategoryPreferences( SnagItOutputPreferences prefs )
        {
            // Both directories come from the host here; PreferencesManager.Directory is set before
            // any Read or Write in this class is reached through the host.
            PackageDirectory = (prefs as IComponentCategoryPreferences).PackageDir;
            PreferencesManager.Directory = (prefs as IComponentCategoryPreferences).PreferencesDir;
        }

        #region IOutput Members

        // IOutput.Output
        [ComVisible( true )]
        public void Output()
        {
            DoOutput();
        }

        // IOutput.CancelOutput
        [ComVisible( true )]
        public void CancelOutput()
        {
            // _uploader stays null until the first DoOutput, so a cancel before any output does
            // nothing.
            if( _uploader != null )
                _uploader.CancelUpload();
        }

        [ComVisible( true )]
        public void ToasterClicked()
        {
            // A static call on the Uploader class, not on the _uploader instance.
            Uploader.ToasterClicked();
        }

        #endregion

        #region IOutputMenu Members

        // IOutputMenu.SelectOutputMenuItem
        [ComVisible( true )]
        public void SelectOutputMenuItem( string id )
        {
            // Ids other than the three menu ids are ignored.
            switch( id )
            {
                case "1":
                    DoOutput();
                    break;

                case "2":
                    // The Account menu opens the sign-in form with autoclose false; every other
                    // sign-in prompt in this class passes true.
                    AccountSignIn( false );
                    break;

                case "3":
                    ShowPackageOptionsUI();
                    break;
            }
        }

        #endregion

        #region IPackageOptionsUI Members

        // IPackageOptionsUI.ShowPackageOptionsUI
        [ComVisible( true )]
        public void ShowPackageOptionsUI()
        {
            // Short-circuits: the sign-in form appears only when not yet signed in, and the
            // settings dialog appears only if sign-in then succeeds.
            if( IsAuthenticated() || AccountSignIn( true ) )
            {
                ShowUploadSettingsDialog( promptForFileName: false );
            }
        }

        /// <summary>
        /// The form's own result is not used; success is decided by reading the saved preferences
        /// again after the modal form closes.
        /// </summary>
        public static bool AccountSignIn( bool autoclose )
        {
            using( AccountForm signInForm = new AccountForm( autoclose ) )
            {
                signInForm.ShowDialog( CGoogleDrive.SnagitWindow );
            }
            return IsAuthenticated();
        }

        public static TechSmith.WPF.UploadSettingsDialog OutputDialog { get; private set; }

        /// <summary>
        /// Returns true only when the dialog closes with DialogResult true. ShowDialog blocks until
        /// Closed has run, so result is set by the time it is returned, and OutputDialog is null
        /// again so HasOpenWindow reports no window.
        /// </summary>
        public static bool ShowUploadSettingsDialog( bool promptForFileName, string fileName = "" )
        {
            var result = false;

            RequestManager.Reset();
            OutputDialog = new TechSmith.WPF.UploadSettingsDialog( new DriveUploadSettingsVm( promptForFileName: promptForFileName, fileName: fileName ) );
            OutputDialog.Closed += ( s, a ) =>
            {
                result = OutputDialog.DialogResult == true;
                OutputDialog = null;
            };
            OutputDialog.ShowDialog();
            return result;
        }

        #endregion

        /// <summary>
        /// Reads preferences from disk on every call, so a sign-in saved by any other path is seen
        /// at once.
        /// </summary>
        public static bool IsAuthenticated()
        {
            PreferencesManager.Read();
            var helper = new OAuthHelper( PreferencesManager.Preferences );

            return helper.IsAuthenticated;
        }

        /// <summary>
        /// When already signed in, completes at once with true on the calling thread. Otherwise the
        /// login callback is sent through UIThreadDispatcher, so OnSignedIn and completed run on
        /// the thread captured in InitializeComponent.
        /// </summary>
        public static void AuthenticateAsync( Action<bool> completed )
        {
            PreferencesManager.Read();
            var preferences = PreferencesManager.Preferences;
            var helper = new OAuthHelper( preferences );

            if( helper.IsAuthenticated )
            {
                OnSignedIn( helper );
                completed?.Invoke( true );
                return;
            }

            helper.LoginAsync( ( authenticated ) =>
            {
                UIThreadDispatcher.Invoke( new Action( () =>
                {
                    if( authenticated )
                    {
                        OnSignedIn( helper );
                    }
                    completed?.Invoke( authenticated );
                } ) );
            } );
        }

        /// <summary>
        /// Order matters: the token state goes into the preferences object, is written out, and
        /// only then is the DriveFileManager instance created that the import dialog uses.
        /// </summary>
        static void OnSignedIn( OAuthHelper helper )
        {
            helper.SaveStateToPreferences();
            PreferencesManager.Write();
            DriveFileManager.CreateInstance();
        }

        #region -- Private Methods --

        /// <summary>
        /// Begins an upload of the current output (selected in options or passed in).
        /// </summary>
        private static void DoOutput()
        {
            bool isVideo = CommonUtilAssembly.FilePathHelper.IsVideo(_snagIt);
            bool isImage = CommonUtilAssembly.FilePathHelper.IsImage(_snagIt);
            string filePath = CommonUtilAssembly.FilePathHelper.GetFilePathOfSharedDocument(_snagIt);

            if (string.IsNullOrEmpty(filePath))
            {
                System.Windows.Forms.MessageBox.Show(GoogleDrive.Properties.Resources.ERROR_NO_FILE_PATH, GoogleDrive.Properties.Resources.UPLOADING_WINDOW_TITLE,
                                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // A GIF counts as an image even if the host reports video, so it keeps its own
            // extension instead of ".mp4" and a temp copy is deleted on failure.
            if (Path.GetExtension(filePath).ToLower() == ".gif")
            {
                isImage = true;
                isVideo = false;
            }

            FileInfo fileInfo = new FileInfo(filePath);
            // 10737418240 bytes is 10 × 1,073,741,824, i.e. 10 GiB. A temporary image is deleted
            // before returning so it is not left on disk.
            if (fileInfo.Length > 10737418240) //Max upload limit for Google Drive
            {
                if (isImage && CommonUtilAssembly.FilePathHelper.IsTempFile(filePath))
                {
                    File.Delete(filePath);
                }
                System.Windows.Forms.MessageBox.Show(GoogleDrive.Properties.Resources.ERROR_FILE_TOO_LARGE, GoogleDrive.Properties.Resources.UPLOADING_WINDOW_TITLE,
                                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // The suggested name comes from the document's own path when it has one, otherwise
            // from the shared file; the bytes uploaded are always read from filePath.
            var file = filePath;
            var doc = _snagIt.SelectedDocument as ISnagItDocument2;
            if (!string.IsNullOrEmpty(doc?.DocumentPath))
                file = doc.DocumentPath;

            // The uploader is started before sign-in, so every later exit, including a failed
            // sign-in or a cancelled dialog, ends it with FinishAsync(false).
            _uploader = new Uploader();
            _uploader.StartAsync(_snagIt as ISnagItAsyncOutput);
            if (IsAuthenticated() || AccountSignIn(true))
            {
                var fileName = GetUploadFileName(file);
                var preferences = PreferencesManager.Preferences;
                // With prompting on, the computed name is offered in the dialog; without it, the
                // name goes straight into preferences.FileName, which BeginUpload reads below.
                if (preferences.PromptForSettings)
                {
                    if (!ShowUploadSettingsDialog(promptForFileName: true, fileName: fileName))
                    {
                        if (isImage && CommonUtilAssembly.FilePathHelper.IsTempFile(filePath))
                        {
                            File.Delete(filePath);
                        }
                        _uploader.FinishAsync(false);
                        return;
                    }
                }
                else
                {
                    preferences.FileName = fileName;
                }

                var helper = new OAuthHelper(preferences);
                // The second argument is true only when the host implements ISnagIt2 and reports
                // that output came from the editor.
                _uploader.SetStatusReporter(_snagIt as ISnagitStatusReporterOutput, _snagIt is ISnagIt2 && (_snagIt as ISnagIt2).IsFromEditor);
                // Video is always sent as ".mp4"; every other file keeps the extension of
                // filePath.
                _uploader.BeginUpload(filePath, preferences.FileName, isVideo ? ".mp4" : (isImage ? Path.GetExtension(filePath) : Path.GetExtension(filePath)), helper, isVideo);
            }
            else
            {
                _uploader.FinishAsync(false);
            }
        }
        #endregion

        #region IComponentWantsCategoryPreferences Members
        public const string TechSmithFolderName = "TechSmith";

        /// <summary>
        /// This is the directory where we can put files that came as part of the package.
        /// </summary>
        public static string PackageDirectory { get; private set; }
        public static Dispatcher UIThreadDispatcher { get; private set; }

        #endregion

        #region Static Properties

        /// <summary>
        /// Shared by all instances and set in InitializeComponent; the static methods here depend
        /// on it.
        /// </summary>
        private static ISnagIt _snagIt = null;
        private static Uploader _uploader;
        public static Win32HWndWrapper SnagitWindow;

        #endregion

        #region ISimpleImportFile Members

        public static FileSystemUI.FileSystemFileDialog ImportDialog { get; private set; }

        /// <summary>
        /// Each dialog is closed on its own dispatcher, so this can be called from another thread;
        /// Invoke waits for each close to finish.
        /// </summary>
        public static void CloseAllWindows()
        {
            if (ImportDialog != null)
            {
                ImportDialog.Dispatcher.Invoke(new Action(() =>
                {
                    ImportDialog.Close();
                }));
            }
            if (OutputDialog != null)
            {
                OutputDialog.Dispatcher.Invoke(new Action(() =>
                {
                    OutputDialog.Close();
                }));
            }
        }

        public static bool HasOpenWindow()
        {
            return OutputDialog != null || ImportDialog != null;
        }

        /// <summary>
        /// A capture named as a GUID, or lying directly in the temp folder, is renamed after its
        /// creation time in the form yyyy-MM-dd_HH-mm-ss; any other path keeps its name without
        /// extension, so "Shot.png" gives "Shot".
        /// </summary>
        private static string GetUploadFileName(string filePath)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            Guid guid;
            // Path.GetTempPath ends with a backslash, so the directory gets one appended before
            // this exact, case-sensitive comparison; files in subfolders of temp do not match.
            bool allTempFiles = Path.GetDirectoryName(filePath) + "\\" == Path.GetTempPath();
            if (Guid.TryParse(fileName, out guid) || allTempFiles)
            { //temp capture file - name it after the file's creation time
                FileInfo fileInfo = new FileInfo(filePath);
                fileName = fileInfo.CreationTime.ToString("yyyy'-'MM'-'dd'_'HH'-'mm'-'ss");
            }
            return fileName;
        }

        /// <summary>
        /// The dialog is modal, so this returns false only after it closes; downloaded files are
        /// handed over through the listener.
        /// </summary>
        public bool PromptToImportFile(ISimpleImportFileListener listener)
        {
            ShowImportFileWindowAsync(listener);
            return false;
        }

        private void ShowImportFileWindowAsync(ISimpleImportFileListener listener)
        {
            if (IsAuthenticated() || AccountSignIn(true))
            {
                RequestManager.Reset();
                ImportDialog = new FileSystemUI.FileSystemFileDialog(DriveFileManager.Instance, PreferencesManager.Preferences.UserEmail, "", FileSystemUI.FileSystemFileDialog.FileSystemApi.Google);

                // Makes the Snagit window the owner of the WPF dialog, so the dialog stays above
                // it.
                new System.Windows.Interop.WindowInteropHelper(ImportDialog).Owner = CGoogleDrive.SnagitWindow.Handle;
                ImportDialog.IsVisibleChanged += new DependencyPropertyChangedEventHandler((sender, e) =>
                {
                    // Each time the dialog becomes visible it is activated and brought forward.
                    if ((bool)e.NewValue)
                    {
                        ImportDialog.Activate();
                        ImportDialog.BringIntoView();
                    }
                });
                ImportDialog.ShowDialog();

                switch (ImportDialog.Result)
                {
                    case FileSystemFileDialog.FileDialogResult.Open:
                        {
                            // Starts downloading the selected Drive items, with the listener
                            // receiving the results.
                            DriveFileDownloader downloader = new DriveFileDownloader(ImportDialog.SelectedItems, listener);
                            downloader.StartFileDownload();
                            break;
                        }

                    case FileSystemFileDialog.FileDialogResult.SignOut:
                        // After the preferences are cleared, the method calls itself again, so the
                        // sign-in check runs before a new dialog is shown.
                        PreferencesManager.ClearPreferences();
                        ShowImportFileWindowAsync(listener);
                        break;

                    case FileSystemFileDialog.FileDialogResult.Cancel:
                        break;
                }
                // Cleared after any result, so HasOpenWindow and CloseAllWindows no longer see the
                // closed dialog.
                ImportDialog = null;
            }
        }

        #endregion
    }
}
