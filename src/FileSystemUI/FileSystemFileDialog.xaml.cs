/*
 * Shows a dialog for browsing Drive folders. The constructor picks the import or folder mode and
 * opens the first folder. OpenFolder hands the load to AsyncHelper.Invoke and writes the result
 * back through the Dispatcher, but only if _currentFolder is still that folder. The double-click
 * and the Choose button either open another folder or call Finish. Finish fills
 * ViewModel.SelectedItems, sets Result and closes the window, so the caller reads both after the
 * dialog closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FileSystemUI.ViewModels;
using GoogleDrive;
using PluginResources = GoogleDrive.Properties.Resources;

namespace FileSystemUI
{
    /// <summary>
    /// Browses Drive folders. To import, it lists the folders and the files that can be imported
    /// and ends with Import; otherwise it lists folders only and ends with Chose and one folder.
    /// </summary>
    internal partial class FileSystemFileDialog
    {
        /// <summary>
        /// Result keeps Cancel when the window is closed without Finish being called.
        /// </summary>
        public enum FileDialogResult
        {
            Import,
            Chose,
            SignOut,
            Cancel
        }

        private readonly DriveFileManager _manager;
        private readonly bool _importFiles;
        private FileSystemFolderViewModel _currentFolder;

        public FileSystemFileDialog(DriveFileManager manager, string userEmail, string folderId, bool importFiles)
        {
            InitializeComponent();
            _manager = manager;
            _importFiles = importFiles;
            EmailText.Text = userEmail;
            ChooseButton.Content = importFiles ? PluginResources.BUTTON_TEXT_OK : PluginResources.BUTTON_TEXT_SELECT_FOLDER;
            // Several entries can be selected only when importing, so a folder is always chosen
            // alone.
            EntryList.SelectionMode = importFiles ? SelectionMode.Extended : SelectionMode.Single;
            // An empty id or "0" is the root; another folder's name is looked up with its entries.
            OpenFolder(string.IsNullOrEmpty(folderId) || folderId == "0" ? RootFolder() : Folder(null, folderId));
        }

        public FileDialogResult Result { get; private set; } = FileDialogResult.Cancel;
        public FileDialogViewModel ViewModel { get; } = new FileDialogViewModel();

        /// <summary>
        /// Only the name, id and type are known, so the size becomes -1 because a null size fails
        /// to parse.
        /// </summary>
        private static FileSystemFolderViewModel Folder(string name, string id) => new FileSystemFolderViewModel(name, id, FileType.Folder, null, null, null, null, false);

        private static FileSystemFolderViewModel RootFolder() => Folder(PluginResources.ROOT_FOLDER_NAME, "root");

        private void OpenFolder(FileSystemFolderViewModel folder)
        {
            _currentFolder = folder;
            // A folder opened by id alone has no name yet, so the loading text shows until its
            // title is fetched.
            FolderText.Text = folder.Name ?? PluginResources.LOADING_FOLDERS_TEMP_STRING;
            // The list is cleared so that the old folder's entries cannot be picked while the new
            // ones load.
            EntryList.ItemsSource = null;
            AsyncHelper.Invoke(() =>
            {
                var name = folder.Name;
                List<SnagitDriveFile> entries;
                try
                {
                    entries = _manager.GetFolderEntries(folder.Id, _importFiles);
                    // The title is fetched only when the name is unknown, as for the folder the
                    // constructor opens by id.
                    name = name ?? DriveFileManager.GetFile(folder.Id)?.Title;
                }
                catch
                {
                    // Any failure shows the folder as empty, and no error is shown.
                    entries = new List<SnagitDriveFile>();
                }
                Dispatcher.Invoke(() =>
                {
                    // Another folder may have been opened meanwhile.
                    if (_currentFolder == folder)
                    {
                        FolderText.Text = name;
                        EntryList.ItemsSource = entries;
                    }
                });
            });
        }

        private void OnEntryDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (EntryList.SelectedItem is FileSystemFolderViewModel entry)
            {
                if (entry.Type == FileType.Folder)
                {
                    OpenFolder(entry);
                }
                else if (_importFiles)
                {
                    // A double-clicked file is imported alone, even if other entries are also
                    // selected.
                    Finish(FileDialogResult.Import, new List<FileSystemFolderViewModel> { entry });
                }
            }
        }

        private void OnChooseClick(object sender, RoutedEventArgs e)
        {
            var selected = EntryList.SelectedItems.Cast<FileSystemFolderViewModel>().ToList();
            if (!_importFiles)
            {
                // With no folder selected, the folder being shown is the one chosen.
                Finish(FileDialogResult.Chose, selected.Count > 0 ? selected : new List<FileSystemFolderViewModel> { _currentFolder });
                return;
            }

            // Folders in a mixed selection are dropped: with two files and one folder selected,
            // only the two files are imported.
            var files = selected.Where(entry => entry.Type == FileType.File).ToList();
            if (files.Count > 0)
            {
                Finish(FileDialogResult.Import, files);
            }
            else if (selected.Count == 1)
            {
                // One selected folder and no file opens that folder, while several folders and no
                // file do nothing.
                OpenFolder(selected[0]);
            }
        }

        private void OnRootClick(object sender, RoutedEventArgs e)
        {
            OpenFolder(RootFolder());
        }

        private void OnSignOutClick(object sender, RoutedEventArgs e)
        {
            Finish(FileDialogResult.SignOut, new List<FileSystemFolderViewModel>());
        }

        private void Finish(FileDialogResult result, List<FileSystemFolderViewModel> items)
        {
            // The items are added to the view model's list, which is what the caller reads after
            // the window closes.
            ViewModel.SelectedItems.AddRange(items);
            Result = result;
            Close();
        }
    }
}
