/*
 * Turns Drive API file metadata into an item for the file browser. The MIME type picks folder or
 * file, and a file gets a local extension and, for some types, a PNG export link as its download
 * URL. Indented and shortened display names are computed once from the name and tree depth. The
 * ChildrenLoaded event and IsLoadingChildren flag let code that fills a folder tell the view when
 * its children are in.
 */
using System;
using System.Globalization;
using Google.Apis.Drive.v2.Data;
using FileSystemUI.ViewModels;

namespace GoogleDrive
{
    public class SnagitDriveFile : FileSystemFolderViewModel
    {
        public string ShortenedName { get; private set; }
        public string IndentedName { get; private set; }
        /// <summary>
        /// Nesting level in the folder tree, 0 at the top; sets the indent of IndentedName.
        /// </summary>
        public readonly int Depth;

        public bool IsSharedWithMe { get; set; }

        public event EventHandler ChildrenLoaded;

        public bool IsLoadingChildren { get; set; }

        public void OnChildrenLoaded()
        {
            ChildrenLoaded?.Invoke(this, EventArgs.Empty);
        }

        public SnagitDriveFile(string name, string id, FileType type, int depth) : base(name, id, type, null, null, null, null, false)
        {
            Depth = depth;
            InitializeNames();
        }

        /// <summary>
        /// Missing metadata gets defaults: size "-1", the current time in invariant culture, and
        /// shared false.
        /// </summary>
        public SnagitDriveFile(File file, int depth) : base(file.Title,
                                            file.Id,
                                            file.MimeType == GoogleApiConstants.ApplicationVndGoogleAppsFolder
                                                ? FileType.Folder
                                                : FileType.File,
                                            file.FileSize != null ? file.FileSize.ToString() : "-1",
                                            file.ModifiedDate != null ? file.ModifiedDate.ToString() : DateTime.Now.ToString(CultureInfo.InvariantCulture),
                                            file.DownloadUrl,
                                            null,
                                            file.Shared ?? false)
        {
            Depth = depth;
            // Folders get no extension.
            if (Type == FileType.File)
            {
                DetermineExtension(file);
            }
            InitializeNames();
        }

        private void DetermineExtension(File file)
        {
            //if google doc get extension from ExportLinks field

            switch (file.MimeType)
            {
                case GoogleApiConstants.MimeTypeGif:
                case GoogleApiConstants.MimeTypePng:
                case GoogleApiConstants.MimeTypeBmp:
                    {
                        // Takes the text after the first slash, so a type of the form image/png
                        // gives .png.
                        var index = file.MimeType.IndexOf('/') + 1;
                        Extension = '.' + file.MimeType.Substring(index, file.MimeType.Length - index);
                        break;
                    }
                case GoogleApiConstants.MimeTypeJpeg:
                case GoogleApiConstants.MimeTypeJpegAlt:
                    Extension = ".jpg";
                    break;
                case GoogleApiConstants.MimeTypeSvg:
                    Extension = ".svg";
                    break;
                case GoogleApiConstants.MimeTypeTiff:
                    Extension = ".tif";
                    break;
                case GoogleApiConstants.MimeTypeMp4:
                    Extension = ".mp4";
                    break;
                default:
                    {
                        // Types not listed, such as Google-native documents, become PNG when a PNG
                        // export is offered, and that export link replaces the download URL.
                        if (file.ExportLinks != null && file.ExportLinks.ContainsKey(GoogleApiConstants.MimeTypePng))
                        {
                            Extension = ".png";
                            DownloadUrl = file.ExportLinks[GoogleApiConstants.MimeTypePng];
                        }
                        else
                        {
                            // Otherwise the text after the title's last dot is used: "shot.v2.png"
                            // gives ".png". Extension is set only when there is a download URL and
                            // ExtensionHelper accepts it; otherwise it is left unchanged.
                            string[] nameSplit = file.Title.Split('.');
                            string extension = "." + nameSplit[nameSplit.Length - 1];
                            if (!string.IsNullOrEmpty(DownloadUrl) && !string.IsNullOrEmpty(extension) && ExtensionHelper.ExtensionIsSupported(extension))
                            {
                                Extension = extension;
                            }
                        }
                        break;
                    }
            }
        }

        private void InitializeNames()
        {
            IndentedName = string.Empty;
            // Three spaces per level, so depth 2 puts six spaces before the name.
            for (int i = 0; i < Depth; i++)
            {
                IndentedName += "   ";
            }
            IndentedName += Name;

            ShortenedName = Name;
            // Names over 28 characters keep their first 28 plus "...", 31 characters in all;
            // shorter names stay as they are.
            if (ShortenedName.Length > 28)
            {
                ShortenedName = ShortenedName.Remove(28);
                ShortenedName += "...";
            }
        }
    }
}
