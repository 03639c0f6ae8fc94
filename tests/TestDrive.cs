using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using GoogleDriveServer;
using Xunit;
using File = Google.Apis.Drive.v2.Data.File;

// The plug-in keeps its preferences and sign-in in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoogleDrive.Tests
{
    /// <summary>
    /// One Drive stand-in server for the run, with GOOGLE_API_ROOT pointing at it, and a fresh
    /// signed-in account state for each test.
    /// </summary>
    internal static class TestDrive
    {
        private const string RedirectUrl = "http://127.0.0.1:8080/";
        private static readonly Lazy<DriveServer> SharedServer = new Lazy<DriveServer>(StartServer);

        public static DriveServer Server => SharedServer.Value;

        public static DriveServer StartServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new DriveServer(port);
        }

        /// <summary>Fresh preferences in a new folder, signed in to the given server (the shared one by default).</summary>
        public static void SignIn(DriveServer server = null)
        {
            Environment.SetEnvironmentVariable("GOOGLE_API_ROOT", (server ?? Server).Root);
            PreferencesManager.Initialize(NewDirectory());
            Assert.True(CompleteSignIn());
            OAuthHelper.Instance.SaveStateToPreferences();
        }

        /// <summary>Does the browser's part: opens the sign-in page and hands its redirect to the plug-in.</summary>
        public static bool CompleteSignIn(string authParams = null)
        {
            using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var redirect = browser.GetAsync(OAuthHelper.GetAuthorizationUrl(RedirectUrl)).Result.Headers.Location;
                return OAuthHelper.Instance.CompleteSignInAsync(authParams ?? redirect.PathAndQuery, RedirectUrl).Result;
            }
        }

        public static string NewDirectory() => Path.Combine(Path.GetTempPath(), "GoogleDriveTests", Guid.NewGuid().ToString("N"));

        public static DriveService Drive() => new DriveService(OAuthHelper.Instance.GetInitializer());

        public static File Insert(string title, string mimeType, string parentId = "root", bool trashed = false)
        {
            return Drive().Files.Insert(new File
            {
                Title = title,
                MimeType = mimeType,
                Parents = new[] { new ParentReference { Id = parentId } },
                Labels = new File.LabelsData { Trashed = trashed }
            }).Execute();
        }

        public static string NewFolder(string parentId = "root") => Insert(Guid.NewGuid().ToString("N"), GoogleApiConstants.ApplicationVndGoogleAppsFolder, parentId).Id;
    }
}
