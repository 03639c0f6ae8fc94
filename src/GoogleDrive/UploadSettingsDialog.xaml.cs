/*
 * Lets the user choose the upload file name, target Drive folder and privacy level, and stores
 * them in PreferencesManager.Preferences when OK is pressed. The constructor fills the controls
 * from the stored preferences. Unless the root folder is already known, it resolves the folder
 * name through AsyncHelper and sends the results back with Dispatcher.Invoke, and each of these
 * paths ends by enabling OK once the folder label is set. _uploadFolderId carries the chosen
 * folder between that work, the folder picker and OkButtonClick. A popup warns about an empty file
 * name, and a timer closes it after five seconds.
 */
using System;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using FileSystemUI;
using FileSystemUI.ViewModels;
using Google.Apis.Drive.v2.Data;
using GoogleDrive.Properties;
using System.Windows.Input;

namespace GoogleDrive
{
    public partial class UploadSettingsDialog
    {
        /// <summary>
        /// Drive id of the target folder, where "0" is treated as the root ("My Drive").
        /// </summary>
        private string _uploadFolderId;
        private readonly bool _promptForFileName;
        private readonly bool _shownDuringUpload;
        /// <summary>
        /// Created anew each time the empty-name popup opens, and stopped when the popup closes or
        /// times out.
        /// </summary>
        private Timer _popupTimer;

        public UploadSettingsDialog(bool promptForFileName, string fileName, bool shownDuringUpload = false)
        {
            _promptForFileName = promptForFileName;
            _shownDuringUpload = shownDuringUpload;
            InitializeComponent();
            SetUpControls(fileName);
        }

        private void SetUpControls(string fileName)
        {
            // Set the template's window color to the system settings color
            UploadSettingsWindow.Background = SystemColors.ControlBrush;

            // Set current filename
            PromptedFileNameTextBox.Text = fileName;

            // Set the current privacy value
            SetPrivacyRadioButton();

            // Set the checkbox to the current prompt preference
            PromptAgainCheckBox.IsChecked = PreferencesManager.Preferences.PromptForSettings;

            // Dynamically generate window based on parameters
            if (_promptForFileName)
            {
                UploadSettingsWindow.Title = Properties.Resources.UPLOADING_WINDOW_TITLE;
                OkButton.Content = Properties.Resources.BUTTON_TEXT_UPLOAD;
            }
            else
            {
                // When only a folder is being chosen during an upload, the prompt-again checkbox
                // is collapsed with zero height and margin, and the button reads Upload.
                if(_shownDuringUpload)
                {
                    PromptAgainCheckBox.Height = 0;
                    PromptAgainCheckBox.Margin = new Thickness(0);
                    UploadSettingsWindow.Title = Properties.Resources.UPLOADING_CHOOSE_FOLDER_TITLE;
                    OkButton.Content = Properties.Resources.BUTTON_TEXT_UPLOAD;
                }
                // The file-name row is collapsed the same way, but the text box still holds
                // fileName, which OkButtonClick saves back unchanged.
                FileNamePromptWrapPanel.Height = 0;
                FileNamePromptWrapPanel.Margin = new Thickness(0);
            }

            // A missing stored id falls back to the root id "0".
            _uploadFolderId = PreferencesManager.Preferences.UploadFolderId ?? "0";

            // Upload folder id is zero and this is not the first run, set the file name label
            // to show "My Drive" and enable ok/upload button
            if (_uploadFolderId == "0" && !PreferencesManager.Preferences.FirstRun)
            {
                FileNameLabel.Content = Properties.Resources.ROOT_FOLDER_NAME;
                OkButton.IsEnabled = true;
                return;
            }

            // First run of the program, attempt to create the vendor folder
            if (PreferencesManager.Preferences.FirstRun)
            {
                // go async for faster startup
                AsyncHelper.Invoke(CreateTechSmithFolder);
                return;
            }

            // Regular run, attempt to retrieve upload folder info
            AsyncHelper.Invoke(GetUploadFolderInfo);
        }

        /// <summary>
        /// Runs off the UI thread. After a successful call it re-reads UploadFolderId from
        /// preferences. On failure _uploadFolderId keeps its earlier value, and only the label
        /// shows the root name.
        /// </summary>
        private void CreateTechSmithFolder()
        {
            string folderName;
            if (DriveFileManager.CreateAndSelectTechSmithFolder())
            {
                folderName = GoogleDriveOutput.TechSmithFolderName;
                _uploadFolderId = PreferencesManager.Preferences.UploadFolderId;
            }
            else
            {
                folderName = Properties.Resources.ROOT_FOLDER_NAME;
            }

            // Controls may only be touched on the UI thread, so the updates go through
            // Dispatcher.Invoke.
            Dispatcher.Invoke(() =>
                                  {
                                      OkButton.IsEnabled = true;
                                      FileNameLabel.Content = folderName;
                                  });
        }

        /// <summary>
        /// Looks up the saved folder off the UI thread, and a null result shows an error box and
        /// falls back to the root.
        /// </summary>
        private void GetUploadFolderInfo()
        {
            var folder = DriveFileManager.GetFile(_uploadFolderId);
            Dispatcher.Invoke(() =>
                                  {
                                      if (folder != null)
                                          FileNameLabel.Content = folder.Title;
                                      else
                                      {
                                          ErrorMessageBox.ShowMessageBox(Properties.Resources.ERROR_FORM_TITLE_FOLDER_NOT_FOUND, Properties.Resources.ERROR_FOLDER_NOT_FOUND_HEADER, Properties.Resources.ERROR_FOLDER_NOT_FOUND_TEXT);
                                          // Resetting the field means OK stores the root id
                                          // instead of the one that could not be found.
                                          _uploadFolderId = "0";
                                          FileNameLabel.Content = Properties.Resources.ROOT_FOLDER_NAME;
                                      }
                                      OkButton.IsEnabled = true;
                                  });
        }

        /// <summary>
        /// An unrecognised Privacy value leaves the radio buttons as the XAML sets them.
        /// </summary>
        private void SetPrivacyRadioButton()
        {
            var preferences = PreferencesManager.Preferences;
            switch(preferences.Privacy)
            {
                case PrivacyLevel.Public:
                    PublicRadioButton.IsChecked = true;
                    break;
                case PrivacyLevel.Link:
                    LinkRadioButton.IsChecked = true;
                    break;
                case PrivacyLevel.Private:
                    PrivateRadioButton.IsChecked = true;
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Selecting the whole name lets typing replace it at once.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            PromptedFileNameTextBox.Focus();
            PromptedFileNameTextBox.SelectAll();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Only this path writes preferences. Cancel, Escape and the window frame drop every
        /// change, including a folder picked in the picker. IsChecked == true treats an
        /// indeterminate checkbox as false.
        /// </summary>
        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            var preferences = PreferencesManager.Preferences;
            preferences.UploadFolderId = _uploadFolderId;
            preferences.FileName = PromptedFileNameTextBox.Text;
            preferences.Privacy = GetPrivacyLevel();
            preferences.PromptForSettings = PromptAgainCheckBox.IsChecked == true;
            PreferencesManager.Write();
            DialogResult = true;
            Close();
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Link is the result when neither Public nor Private is checked.
        /// </summary>
        private PrivacyLevel GetPrivacyLevel()
        {
            var privacy = PrivacyLevel.Link;
            if(PublicRadioButton.IsChecked == true)
            {
                privacy = PrivacyLevel.Public;
            }
            else if(PrivateRadioButton.IsChecked == true)
            {
                privacy = PrivacyLevel.Private;
            }

            return privacy;
        }

        private void OnSelectFolderButtonClick(object sender, EventArgs args)
        {
            ShowFolderSelectionDialog();
        }

        private void ShowFolderSelectionDialog()
        {
            // Opens the picker at the current folder, and setting Owner keeps it over this dialog.
            var dialog = new FileSystemFileDialog(DriveFileManager.Instance, PreferencesManager.Preferences.UserEmail, _uploadFolderId, false)
            {
                Owner = this
            };
            dialog.ShowDialog();

            // Only a Chose result changes the folder: the first selected item's Name and Id
            // replace the label and _uploadFolderId.
            if(dialog.Result == FileSystemFileDialog.FileDialogResult.Chose)
            {
                var folder = dialog.ViewModel.SelectedItems.First();
                FileNameLabel.Content = folder.Name;
                _uploadFolderId = folder.Id;
            }
        }

        private void PromptedFileNameTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            // The popup opens whenever the text becomes empty and closes as soon as it is not.
            EmptyFileNamePopup.IsOpen = sender is TextBox textBox && string.IsNullOrEmpty(textBox.Text);
        }

        private void EmptyFileNamePopupOnOpened(object sender, EventArgs e)
        {
            _popupTimer = new Timer(5000);
            _popupTimer.Elapsed += EmptyFileNamePopupTimeout;
            _popupTimer.Start();
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the popup is closed
        /// through Dispatcher.Invoke.
        /// </summary>
        private void EmptyFileNamePopupTimeout(object sender, ElapsedEventArgs e)
        {
            Dispatcher.Invoke(() => EmptyFileNamePopup.IsOpen = false);
            _popupTimer.Stop();            
        }

        private void EmptyFileNamePopupOnClosed(object sender, EventArgs e)
        {
            // Stops the countdown when the popup closes early, by typing or by a click.
            _popupTimer.Stop();
        }

        private void EmptyFileNamePopupOnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            EmptyFileNamePopup.IsOpen = false;
        }
    }
}
