using FileSystemUI.ViewModels;
using Google.Apis.Drive.v2.Data;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace GoogleDrive
{
    internal sealed class DriveFileManager : DispatcherObject
    {
        private static DriveFileManager _instance;
        public static DriveFileManager Instance => _instance ?? (_instance = new DriveFileManager());

        private DriveFileManager() { }

        /// <summary>
        /// Lists every non-trashed file matching the query and follows page tokens until none is
        /// left. An empty filter becomes just "trashed = false", and "'root' in parents" becomes
        /// "'root' in parents and trashed = false". A failed page throws, so a part of the list is
        /// never taken for the whole.
        /// </summary>
        private static List<File> GetDriveFiles(string queryFilter = "")
        {
            var initializer = OAuthHelper.Instance.GetInitializer();
            var driveService = new Google.Apis.Drive.v2.DriveService(initializer);

            queryFilter += string.IsNullOrEmpty(queryFilter) ? "trashed = false" : " and trashed = false";

            var files = new List<File>();
            var request = driveService.Files.List();
            request.Q = queryFilter;
            do
            {
                var requestResult = RequestManager.DoRequest(request);
                files.AddRange(requestResult.Items);
                request.PageToken = requestResult.NextPageToken;
            } while (!string.IsNullOrEmpty(request.PageToken));

            return files;
        }

        /// <summary>
        /// Lists a folder's subfolders and, when files are wanted, the files that can be imported
        /// (those given an extension), for the file dialog.
        /// </summary>
        public List<SnagitDriveFile> GetFolderEntries(string folderId, bool includeFiles)
        {
            return GetDriveFiles($"'{folderId}' in parents")
                .Select(file => new SnagitDriveFile(file, 0))
                .Where(entry => entry.Type == FileType.Folder || (includeFiles && entry.Extension != null))
                .ToList();
        }

        /// <summary>
        /// Selects the first folder in the root titled "TechSmith", or creates such a folder when
        /// none is found, and stores its id as the upload folder. If the lookup or the creation
        /// throws, the id falls back to "0" and false is returned.
        /// </summary>
        public static bool CreateAndSelectTechSmithFolder()
        {
            var preferences = PreferencesManager.Preferences;

            string folderId = null;
            try
            {
                // Look for existing TechSmith folder. A failed lookup throws past the creation, so
                // an existing folder is not doubled.
                folderId = GetDriveFiles("'root' in parents").FirstOrDefault(file => file.Title == GoogleDriveOutput.TechSmithFolderName && file.MimeType == GoogleApiConstants.ApplicationVndGoogleAppsFolder)?.Id;

                // Create new TechSmith folder if one does not exist
                if (string.IsNullOrEmpty(folderId))
                {
                    folderId = CreateTechSmithFolder().Id;
                }
            }
            catch { } // ignore this error here.

            // if have valid folder then we're done
            preferences.UploadFolderId = !string.IsNullOrEmpty(folderId) ? folderId : "0";
            // Written on both paths, so the "0" fallback is persisted too.
            PreferencesManager.Write();
            return !string.IsNullOrEmpty(folderId);
        }

        private static File CreateTechSmithFolder()
        {
            var initializer = OAuthHelper.Instance.GetInitializer();
            var driveService = new Google.Apis.Drive.v2.DriveService(initializer);
            var folder = new File()
            {
                Title = GoogleDriveOutput.TechSmithFolderName,
                MimeType = GoogleApiConstants.ApplicationVndGoogleAppsFolder
            };

            var request = driveService.Files.Insert(folder);
            return RequestManager.DoRequest(request);
        }

        /// <summary>
        /// Returns false both when the id is not a folder and when the lookup throws, so callers
        /// cannot tell these cases apart.
        /// </summary>
        public static bool FolderExists(string folderId)
        {
            try
            {
                var folder = GetFile(folderId);
                return folder != null && folder.MimeType == GoogleApiConstants.ApplicationVndGoogleAppsFolder;
            }
            catch
            {
                return false;
            }
        }

        internal static File GetFile(string fileId)
        {
            var initializer = OAuthHelper.Instance.GetInitializer();
            var driveService = new Google.Apis.Drive.v2.DriveService(initializer);

            var request = driveService.Files.Get(fileId);
            var file = RequestManager.DoRequest(request);
            // Trashed items count as missing, so a trashed folder makes FolderExists return false.
            return file != null && file.Labels.Trashed == false ? file : null;
        }
    }
}
