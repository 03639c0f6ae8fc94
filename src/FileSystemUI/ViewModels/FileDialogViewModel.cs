using System.Collections.Generic;

namespace FileSystemUI.ViewModels
{
    /// <summary>
    /// What the file dialog hands back: the entries the user chose.
    /// </summary>
    public sealed class FileDialogViewModel
    {
        public List<FileSystemFolderViewModel> SelectedItems { get; } = new List<FileSystemFolderViewModel>();
    }
}
