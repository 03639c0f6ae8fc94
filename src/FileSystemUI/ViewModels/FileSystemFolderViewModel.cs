using System.Globalization;

namespace FileSystemUI.ViewModels
{
    public enum FileType
    {
        Folder,
        File
    }

    /// <summary>
    /// An entry of a file system the file dialog lists: a folder or a file.
    /// </summary>
    public class FileSystemFolderViewModel
    {
        public FileSystemFolderViewModel(string name, string id, FileType type, string fileSize, string dateModified, string downloadUrl, string unused, bool shared)
        {
            Name = name;
            Id = id;
            Type = type;
            FileSizeAsDouble = double.TryParse(fileSize, NumberStyles.Float, CultureInfo.InvariantCulture, out var size) ? size : -1;
            DateModified = dateModified;
            DownloadUrl = downloadUrl;
            Shared = shared;
        }

        public string Name { get; protected set; }
        public string Id { get; protected set; }
        public FileType Type { get; protected set; }
        /// <summary>
        /// With the dot, as ".png"; null for a folder or a file that cannot be imported.
        /// </summary>
        public string Extension { get; protected set; }
        public string DownloadUrl { get; protected set; }
        /// <summary>
        /// The size in bytes, or -1 when it is unknown.
        /// </summary>
        public double FileSizeAsDouble { get; }
        public string DateModified { get; }
        public bool Shared { get; }
    }
}
