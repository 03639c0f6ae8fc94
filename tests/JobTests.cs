using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FileSystemUI.ViewModels;
using Google.Apis.Download;
using OutputCommon.UI;
using TechSmith.ExtensibilityFramework.Plugins.Output;
using Xunit;

namespace GoogleDrive.Tests
{
    /// <summary>One test a job of the plug-in, through its own classes as the program joins them.</summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so TestDrive.SignIn runs before every test,
        /// not once for the class.
        /// </summary>
        public JobTests()
        {
            TestDrive.SignIn();
        }

        /// <summary>
        /// Keeps every percentage in the order reported, so a test can check the final one.
        /// </summary>
        internal sealed class ProgressListener : IOutputListener
        {
            public readonly List<int> Reports = new List<int>();
            public void ReportProgress(int percentComplete) => Reports.Add(percentComplete);
        }

        [Fact]
        public void Start_PluginNamesItselfAndCarriesItsIcon()
        {
            var plugin = new GoogleDrivePlugin();

            Assert.Equal("{94330D48-EB33-49BB-87F1-AD8C0352C010}", plugin.Id);
            Assert.Equal("Google Drive", plugin.Name);
            Assert.NotNull(plugin.PluginIcon);
        }

        [Fact]
        public void ShareCapture_PromptlessOutputUploadsIntoVendorFolderAndReturnsLink()
        {
            var capture = Path.GetTempFileName();
            // 700 KiB whose bytes follow i*7 wrapped to a byte (0, 7, 14, …, then 3 at i=37), so a
            // download that loses, repeats or reorders bytes fails the comparison.
            var bytes = Enumerable.Range(0, 700 * 1024).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(capture, bytes);
            var listener = new ProgressListener();

            // What PrepareOutputAsync does without a prompt, then what OutputAsync runs.
            Assert.True(DriveFileManager.CreateAndSelectTechSmithFolder());
            PreferencesManager.Preferences.FileName = "capture";
            // The name and format go in separately; the test then expects a file titled
            // "capture.png", the name with the format appended.
            var result = Uploader.Upload(capture, PreferencesManager.Preferences.FileName, ".png", listener, CancellationToken.None);

            Assert.True(result.Succeeded);
            var folderId = PreferencesManager.Preferences.UploadFolderId;
            // Single fails if the upload was stored twice or under a parent other than the chosen
            // folder.
            var uploaded = TestDrive.Drive().Files.List().Execute().Items.Single(file => file.Title == "capture.png" && file.Parents.Any(parent => parent.Id == folderId));
            Assert.Equal(uploaded.AlternateLink, result.Link);
            // Only the last report is checked, and it must be 100; earlier values may be anything.
            Assert.Equal(100, listener.Reports.Last());
            var downloaded = new MemoryStream();
            Assert.Equal(DownloadStatus.Completed, new MediaDownloader(TestDrive.Drive()).Download(uploaded.DownloadUrl, downloaded).Status);
            Assert.Equal(bytes, downloaded.ToArray());
        }

        [Fact]
        public void Options_OkWritesSettingsAndClosesWithOk_CancelWritesNothing()
        {
            var okVm = new DriveUploadSettingsVm(false, "first name");
            PluginDialogResult? okResult = null;
            okVm.RequestClose += result => okResult = result;
            // Folders load in the background; SpinUntil waits up to ten seconds and does not throw
            // on timeout, so the asserts below are what fail if loading never ends.
            SpinWait.SpinUntil(() => okVm.DoneLoadingFolders, 10000);
            Assert.Equal(GoogleDriveOutput.TechSmithFolderName, okVm.FolderName);
            okVm.PromptForSettings = false;
            okVm.OkButtonCommand.Execute(null);

            Assert.Equal(PluginDialogResult.FirstButtonPressed, okResult);
            // The folder id is taken from memory before Read reloads from disk; the asserts after
            // Read then check what OK wrote, not what is held in memory.
            var folderId = PreferencesManager.Preferences.UploadFolderId;
            PreferencesManager.Read();
            Assert.Equal("first name", PreferencesManager.Preferences.FileName);
            Assert.False(PreferencesManager.Preferences.PromptForSettings);
            Assert.Equal(GoogleDriveOutput.TechSmithFolderName, TestDrive.Drive().Files.Get(folderId).Execute().Title);

            // A second dialog with another name; after Cancel, the reloaded name must still be the
            // one the first dialog saved.
            var cancelVm = new DriveUploadSettingsVm(true, "second name");
            PluginDialogResult? cancelResult = null;
            cancelVm.RequestClose += result => cancelResult = result;
            SpinWait.SpinUntil(() => cancelVm.DoneLoadingFolders, 10000);
            cancelVm.CancelButtonCommand.Execute(null);

            Assert.Equal(PluginDialogResult.SecondButtonPressed, cancelResult);
            PreferencesManager.Read();
            Assert.Equal("first name", PreferencesManager.Preferences.FileName);
        }

        [Fact]
        public void SignIn_CodeExchangeSignsInRenewsExpiredTokenAndSignsOut()
        {
            PreferencesManager.Initialize(TestDrive.NewDirectory());
            Assert.False(OAuthHelper.Instance.IsAuthenticated);

            // The code exchange is sent again after a network failure.
            TestDrive.Server.DropNextRequestTo = "token";
            Assert.True(TestDrive.CompleteSignIn());
            OAuthHelper.Instance.SaveStateToPreferences();
            PreferencesManager.Read();
            Assert.True(OAuthHelper.Instance.IsAuthenticated);
            Assert.Equal(GoogleDriveServer.DriveServer.UserEmail, PreferencesManager.Preferences.UserEmail);

            var expiredToken = PreferencesManager.Preferences.AccessToken;
            PreferencesManager.Preferences.AccessTokenExpiresUtc = DateTime.UtcNow.AddMinutes(-5);
            Assert.True(DriveFileManager.FolderExists("root"));
            Assert.NotEqual(expiredToken, PreferencesManager.Preferences.AccessToken);

            OAuthHelper.Instance.SignOut();
            PreferencesManager.Read();
            Assert.False(OAuthHelper.Instance.IsAuthenticated);
            Assert.Null(PreferencesManager.Preferences.UserEmail);
        }

        [Fact]
        public void Import_FolderListingGivesFoldersAndImportableFilesWithExtensions()
        {
            var folderId = TestDrive.NewFolder();
            var subfolderId = TestDrive.NewFolder(folderId);
            TestDrive.Insert("picture.png", GoogleApiConstants.MimeTypePng, folderId);
            TestDrive.Insert("notes.txt", "text/plain", folderId);

            // With true, the listing should hold the subfolder and picture.png but not notes.txt;
            // with false, only the subfolder is left.
            var entries = DriveFileManager.Instance.GetFolderEntries(folderId, true);

            // Each entry maps to its id when it is a folder and to null otherwise, so the order is
            // checked too: the folder comes first, then the file.
            Assert.Equal(new[] { subfolderId, null }, entries.Select(entry => entry.Type == FileType.Folder ? entry.Id : null));
            Assert.Equal(new[] { null, ".png" }, entries.Select(entry => entry.Extension));
            Assert.Equal(FileType.Folder, Assert.Single(DriveFileManager.Instance.GetFolderEntries(folderId, false)).Type);
        }
    }
}
