/*
 * Uploads a local file to Drive. It builds a Drive service from OAuthHelper's initializer and
 * sends the file under its name and format to the folder kept in preferences. Progress goes to the
 * listener, and the finished file is then shared as the privacy preference says. Any exception,
 * including a share request the user declined to retry, becomes a failed result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Web;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Upload;
using TechSmith.ExtensibilityFramework.Plugins.Output;
using File = Google.Apis.Drive.v2.Data.File;

namespace GoogleDrive
{
    /// <summary>
    /// Uploads a file to the chosen Drive folder and shares it as the privacy setting says.
    /// </summary>
    internal static class Uploader
    {
        public static OutputResultInfo Upload(string filePath, string fileName, string format, IOutputListener listener, CancellationToken cancelToken)
        {
            try
            {
                var preferences = PreferencesManager.Preferences;
                var driveService = new DriveService(OAuthHelper.Instance.GetInitializer());
                // The format carries its dot, so "shot" and ".png" give "shot.png", and the MIME
                // type is taken from this title.
                var title = fileName + format;
                var body = new File
                {
                    Title = title,
                    Parents = new List<ParentReference> { new ParentReference { Id = preferences.UploadFolderId == "0" ? "root" : preferences.UploadFolderId } }
                };

                using (var stream = System.IO.File.OpenRead(filePath))
                {
                    var upload = driveService.Files.Insert(body, stream, MimeMapping.GetMimeMapping(title));
                    upload.ProgressChanged += progress =>
                    {
                        // An empty file would divide by zero, so it reports no progress at all.
                        if (stream.Length > 0)
                        {
                            // The product is computed as a long before dividing, so 512 of 2048
                            // bytes sent gives 25.
                            listener?.ReportProgress((int)(progress.BytesSent * 100 / stream.Length));
                        }
                    };
                    // A cancelled or failed upload, or one with no file in the response, returns
                    // failure and is never shared.
                    if (upload.UploadAsync(cancelToken).GetAwaiter().GetResult().Status != UploadStatus.Completed || upload.ResponseBody == null)
                    {
                        return new OutputResultInfo(false);
                    }

                    // If sharing throws, the catch below reports failure even though the file
                    // stays uploaded.
                    Share(driveService, upload.ResponseBody.Id, preferences.Privacy);
                    return new OutputResultInfo(true, upload.ResponseBody.AlternateLink);
                }
            }
            catch
            {
                return new OutputResultInfo(false);
            }
        }

        /// <summary>
        /// Public: anyone can find the file. Link: anyone with its link can view it. Private: no
        /// one else.
        /// </summary>
        private static void Share(DriveService driveService, string fileId, PrivacyLevel privacy)
        {
            if (privacy == PrivacyLevel.Private)
            {
                return;
            }
            // Link sets WithLink so only holders of the link can view the file, while Public
            // leaves it false so the file can be found.
            var permission = new Permission { Type = "anyone", Role = "reader", WithLink = privacy == PrivacyLevel.Link };
            RequestManager.DoRequest(driveService.Permissions.Insert(permission, fileId));
        }
    }
}
