using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FileSystemUI.ViewModels;
using OutputUtils;
using OutputWebUtils;
using Xunit;
using DriveFile = Google.Apis.Drive.v2.Data.File;

namespace GoogleDrive.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        public RuleTests()
        {
            TestDrive.SignIn();
        }

        /// <summary>
        /// Writes three bytes (1, 2, 3) to a temp file and uploads it as ".png" into a new, empty
        /// folder. It returns that folder's id and sets succeeded from the upload result; the
        /// download test later expects exactly these three bytes back.
        /// </summary>
        private static string UploadNewFile(string title, CancellationToken cancelToken, out bool succeeded)
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            // A new folder for each upload lets callers use Assert.Single and Assert.Empty,
            // because nothing else lands there.
            PreferencesManager.Preferences.UploadFolderId = TestDrive.NewFolder();
            succeeded = Uploader.Upload(path, title, ".png", null, cancelToken).Succeeded;
            return PreferencesManager.Preferences.UploadFolderId;
        }

        [Fact]
        public void DriveEntry_ExtensionRulesAndNameShortening()
        {
            // Builds an entry from a Drive file record with a fixed id; only title, MIME type,
            // download URL and export links vary between cases.
            SnagitDriveFile Entry(string title, string mimeType, string downloadUrl = null, Dictionary<string, string> exportLinks = null) =>
                new SnagitDriveFile(new DriveFile { Title = title, Id = "id", MimeType = mimeType, DownloadUrl = downloadUrl, ExportLinks = exportLinks }, 0);

            Assert.Equal(".gif", Entry("a", GoogleApiConstants.MimeTypeGif).Extension);
            Assert.Equal(".jpg", Entry("a", GoogleApiConstants.MimeTypeJpegAlt).Extension);
            // A Google Docs type with no download URL takes both its extension and its download
            // URL from the PNG export link.
            var document = Entry("doc", "application/vnd.google-apps.document", null, new Dictionary<string, string> { [GoogleApiConstants.MimeTypePng] = "http://export/png" });
            Assert.Equal((".png", "http://export/png"), (document.Extension, document.DownloadUrl));
            // With an octet-stream type, the extension comes from the title only when a download
            // URL is present; the next line lacks one and gets null.
            Assert.Equal(".psd", Entry("layers.psd", "application/octet-stream", "http://download").Extension);
            Assert.Null(Entry("layers.psd", "application/octet-stream").Extension);
            // Even with a download URL, the title "shot.PNG" gives no extension.
            Assert.Null(Entry("shot.PNG", "application/octet-stream", "http://download").Extension);
            var folder = Entry("folder", GoogleApiConstants.ApplicationVndGoogleAppsFolder, "http://download");
            // A folder gets no extension and a size of -1, even when it has a download URL.
            Assert.Equal((FileType.Folder, null, -1d), (folder.Type, folder.Extension, folder.FileSizeAsDouble));

            var longName = new SnagitDriveFile(new string('n', 30), "id", FileType.File, 2);
            // A 30-character name is cut to 28 characters plus "...".
            Assert.Equal(new string('n', 28) + "...", longName.ShortenedName);
            // With 2 as the last argument, the indented name has six leading spaces.
            Assert.Equal("      " + new string('n', 30), longName.IndentedName);
        }

        [Fact]
        public void FolderLookup_ReusesExistingFolderAndFallsBackToRootWhenCreationFails()
        {
            Assert.True(DriveFileManager.CreateAndSelectTechSmithFolder());
            var firstId = PreferencesManager.Preferences.UploadFolderId;
            // The second call finds the folder made by the first and keeps the same upload folder
            // id.
            Assert.True(DriveFileManager.CreateAndSelectTechSmithFolder());
            Assert.Equal(firstId, PreferencesManager.Preferences.UploadFolderId);

            using (var readOnlyDrive = TestDrive.StartServer())
            {
                TestDrive.SignIn(readOnlyDrive);
                // The server refuses writes only after sign-in, so only the folder creation fails.
                readOnlyDrive.ReadOnly = true;
                Assert.False(DriveFileManager.CreateAndSelectTechSmithFolder());
                // Reloading from disk shows that the fallback id "0" was saved, not just held in
                // memory.
                PreferencesManager.Read();
                Assert.Equal("0", PreferencesManager.Preferences.UploadFolderId);
            }

            // A failed lookup creates no second folder.
            using (var drive = TestDrive.StartServer())
            {
                TestDrive.SignIn(drive);
                Assert.True(DriveFileManager.CreateAndSelectTechSmithFolder());
                // Only the next files request is dropped, so the lookup fails while the check on
                // the following line still succeeds.
                drive.DropNextRequestTo = "drive/v2/files";
                Assert.False(DriveFileManager.CreateAndSelectTechSmithFolder());
                Assert.Single(TestDrive.Drive().Files.List().Execute().Items, file => file.Title == GoogleDriveOutput.TechSmithFolderName);
            }
        }

        /// <summary>A UI thread's context: posted work runs only when its thread pumps, never while it blocks.</summary>
        private sealed class BlockedThreadContext : SynchronizationContext
        {
            /// <summary>
            /// Discards every posted callback, so any continuation that resumes on this context
            /// never runs.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) { }
        }

        [Fact]
        public void ExpiredToken_RenewedWhileTheCallingUiThreadBlocksInTheRequest()
        {
            // A token that expired five minutes ago forces a renewal before FolderExists can send
            // its request.
            PreferencesManager.Preferences.AccessTokenExpiresUtc = DateTime.UtcNow.AddMinutes(-5);
            var found = false;
            var uiThread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedThreadContext());
                found = DriveFileManager.FolderExists("root");
            }) { IsBackground = true };
            uiThread.Start();

            // If renewal waited on the blocked context, the thread would never finish; the
            // 30-second Join turns that hang into a failure.
            Assert.True(uiThread.Join(30000));
            Assert.True(found);
        }

        [Fact]
        public void FolderExists_OnlyForAFolderNotInTheTrash()
        {
            Assert.True(DriveFileManager.FolderExists(TestDrive.NewFolder()));
            // A trashed folder and a non-folder both count as absent.
            Assert.False(DriveFileManager.FolderExists(TestDrive.Insert("trashed", GoogleApiConstants.ApplicationVndGoogleAppsFolder, trashed: true).Id));
            Assert.False(DriveFileManager.FolderExists(TestDrive.Insert("file.png", GoogleApiConstants.MimeTypePng).Id));
        }

        [Fact]
        public void FolderListing_FollowsPagesToTheEnd()
        {
            var folderId = TestDrive.NewFolder();
            var subfolderIds = Enumerable.Range(0, 5).Select(_ => TestDrive.NewFolder(folderId)).ToList();
            // With two items per page, the five subfolders span three pages (2, 2, 1); the assert
            // also needs them in creation order.
            TestDrive.Server.PageSize = 2;
            try
            {
                Assert.Equal(subfolderIds, DriveFileManager.Instance.GetFolderEntries(folderId, false).Select(entry => entry.Id));
            }
            finally
            {
                // The server is shared by every test, so the page size is restored even when the
                // assert fails.
                TestDrive.Server.PageSize = 100;
            }
        }

        [Fact]
        public void Upload_CancelledFailsAndLeavesNoFile()
        {
            // The token is cancelled before the upload starts.
            var folderId = UploadNewFile("cancelled", new CancellationToken(true), out var succeeded);

            Assert.False(succeeded);
            Assert.Empty(DriveFileManager.Instance.GetFolderEntries(folderId, true));
        }

        [Fact]
        public void Upload_SharesPerPrivacyLevel()
        {
            PreferencesManager.Preferences.Privacy = PrivacyLevel.Link;
            var linkFolder = UploadNewFile("link", CancellationToken.None, out var linkUploaded);
            PreferencesManager.Preferences.Privacy = PrivacyLevel.Private;
            var privateFolder = UploadNewFile("private", CancellationToken.None, out var privateUploaded);

            Assert.True(linkUploaded && privateUploaded);
            Assert.True(Assert.Single(DriveFileManager.Instance.GetFolderEntries(linkFolder, true)).Shared);
            Assert.False(Assert.Single(DriveFileManager.Instance.GetFolderEntries(privateFolder, true)).Shared);
        }

        [Fact]
        public void SignIn_CodeTheServerDidNotIssueIsRefused()
        {
            Assert.False(TestDrive.CompleteSignIn("/?code=not-issued"));
        }

        [Fact]
        public void Preferences_SurviveWriteAndRead_DefaultWhenMissing_WriteFailsWhenUnwritable()
        {
            var directory = TestDrive.NewDirectory();
            PreferencesManager.Initialize(directory);
            // An empty directory yields the defaults: prompt for settings, and Link privacy.
            Assert.True(PreferencesManager.Preferences.PromptForSettings);
            Assert.Equal(PrivacyLevel.Link, PreferencesManager.Preferences.Privacy);

            PreferencesManager.Preferences.Privacy = PrivacyLevel.Public;
            PreferencesManager.Preferences.UploadFolderId = "folder";
            Assert.True(PreferencesManager.Write());
            PreferencesManager.Preferences.UploadFolderId = "changed";
            // A second write replaces the first; the re-initialize below reads back "changed".
            Assert.True(PreferencesManager.Write());
            PreferencesManager.Initialize(directory);
            Assert.Equal((PrivacyLevel.Public, "changed"), (PreferencesManager.Preferences.Privacy, PreferencesManager.Preferences.UploadFolderId));

            var blockingFile = Path.GetTempFileName();
            // GetTempFileName has already created a file at this path, and Initialize is given it
            // as the directory; Write then reports failure by returning false.
            PreferencesManager.Initialize(blockingFile);
            Assert.False(PreferencesManager.Write());
        }

        [Fact]
        public void AsyncHelper_RunsTenAtOnceAndQueuesTheRest_AThrowingActionFreesItsSlot()
        {
            // Ten throwing actions take all ten slots. If a throw kept its slot, the next action
            // would stay queued and the 10-second wait would fail.
            for (var i = 0; i < 10; i++)
            {
                AsyncHelper.Invoke(() => throw new InvalidOperationException());
            }
            var queuedRan = new ManualResetEventSlim();
            AsyncHelper.Invoke(queuedRan.Set);
            Assert.True(queuedRan.Wait(10000));

            var gate = new ManualResetEventSlim();
            int running = 0, mostRunning = 0, finished = 0;
            // Twenty-five actions each hold a slot until the gate opens, so ten run and fifteen
            // wait in the queue.
            for (var i = 0; i < 25; i++)
            {
                AsyncHelper.Invoke(() =>
                {
                    var now = Interlocked.Increment(ref running);
                    InterlockedMax(ref mostRunning, now);
                    gate.Wait();
                    Interlocked.Decrement(ref running);
                    Interlocked.Increment(ref finished);
                });
            }

            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref running) == 10, 10000));
            // Gives any action beyond the limit time to start, so that going over ten would show
            // up in mostRunning.
            Thread.Sleep(200);
            Assert.Equal(10, Volatile.Read(ref mostRunning));
            gate.Set();
            // After the gate opens, all fifteen queued actions must also run.
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref finished) == 25, 10000));
        }

        /// <summary>
        /// Raises target to value unless it is already at least that high. If another thread
        /// changes target between the read and the exchange, the loop reads again. Example: target
        /// 3, value 5 reads 3, and the exchange writes 5 only if target is still 3.
        /// </summary>
        private static void InterlockedMax(ref int target, int value)
        {
            int current;
            while ((current = Volatile.Read(ref target)) < value && Interlocked.CompareExchange(ref target, value, current) != current)
            {
            }
        }

        [Fact]
        public async Task RequestHelper_ARangedDownloadWaitingToRetryLeavesOtherRequestsWhole()
        {
            var folderId = UploadNewFile("whole", CancellationToken.None, out _);
            var file = Assert.Single(DriveFileManager.Instance.GetFolderEntries(folderId, true));
            using (var requestHelper = new RequestHelper())
            {
                requestHelper.AuthenticateRequests(PreferencesManager.Preferences.AccessToken);
                // Dropping the next request for this file makes the ranged download fail and wait
                // before retrying.
                TestDrive.Server.DropNextRequestTo = "drive/v2/files/" + file.Id;
                // Requests the byte range 0 to 0, that is, only the first byte.
                var firstByte = requestHelper.DownloadFileAsync(file.DownloadUrl, 0, 0);
                await Task.Delay(500);

                // This request shares the same helper while the ranged one waits. Getting all
                // three bytes shows that the range did not carry over to it.
                var whole = await requestHelper.SendGetRequestResponseMessageAsync(file.DownloadUrl);
                Assert.Equal(new byte[] { 1, 2, 3 }, await whole.Content.ReadAsByteArrayAsync());
                Assert.Equal(1, (await firstByte).ReadByte());
            }
        }

        [Fact]
        public void UploadFileName_GuidNameBecomesCreationTime()
        {
            var directory = Directory.CreateDirectory(TestDrive.NewDirectory()).FullName;
            var guidFile = Path.Combine(directory, Guid.NewGuid() + ".png");
            var namedFile = Path.Combine(directory, "holiday.png");
            File.WriteAllText(guidFile, "");
            File.WriteAllText(namedFile, "");

            // A GUID file name is replaced by the file's creation time, for example
            // "2024-01-31_09-05-07" in yyyy-MM-dd_HH-mm-ss form.
            Assert.Equal(File.GetCreationTime(guidFile).ToString("yyyy'-'MM'-'dd'_'HH'-'mm'-'ss"), UtilityMethods.GetUploadFileName(guidFile));
            // Any other name is kept without its extension, so "holiday.png" becomes "holiday".
            Assert.Equal("holiday", UtilityMethods.GetUploadFileName(namedFile));
        }
    }
}
