/*
 * Backs the upload settings dialog. The constructor fills the file name, window title, button text
 * and prompt flag from its arguments and from preferences. It then resolves the upload folder on a
 * pool thread through AsyncHelper, while the folder name shows a loading text. That background
 * step either selects the TechSmith folder or falls back to the root id "0", and it sets
 * DoneLoadingFolders when it finishes. OK writes the chosen folder, file name and prompt flag back
 * to preferences before closing, and Cancel closes without saving.
 */
using PluginResources = GoogleDrive.Properties.Resources;
using OutputCommon.UI;
using OutputUtils;
using WPFCommonViewModel;
using WPFCommonViewModel.Command;

namespace GoogleDrive
{
    internal sealed class DriveUploadSettingsVm : UploadSettingsVm
    {
        private string _uploadFolderId;
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;

        public DriveUploadSettingsVm(bool promptForFileName, string fileName) : base(promptForFileName ? PluginResources.BUTTON_TEXT_UPLOAD : PluginResources.BUTTON_TEXT_OK)
        {
            var preferences = PreferencesManager.Preferences;
            FileName = fileName;

            WindowTitle = promptForFileName ? PluginResources.UPLOADING_WINDOW_TITLE : PluginResources.UPLOAD_SETTINGS_OPTIONS_FORM_TITLE;
            ShowFileNamePrompt = promptForFileName;
            PromptForSettings = preferences.PromptForSettings;
            _uploadFolderId = PreferencesManager.Preferences.UploadFolderId ?? "0";
            FolderName = PluginResources.LOADING_FOLDERS_TEMP_STRING;

            // The call is queued through AsyncHelper and does not block the constructor, so
            // FolderName and _uploadFolderId can change after the dialog is already shown.
            AsyncHelper.Invoke(CreateTechSmithFolder);
        }

        private void CreateTechSmithFolder()
        {
            var isFolderCreated = DriveFileManager.CreateAndSelectTechSmithFolder();
            if (isFolderCreated)
            {
                FolderName = GoogleDriveOutput.TechSmithFolderName;
                _uploadFolderId = PreferencesManager.Preferences.UploadFolderId;
            }
            else
            {
                FolderName = PluginResources.ROOT_FOLDER_NAME;
                // This matches the "0" that CreateAndSelectTechSmithFolder stores when it fails,
                // so OK saves the same root id that preferences already hold.
                _uploadFolderId = "0";
            }
            DoneLoadingFolders = true;
        }

        protected override RelayCommand OkCommand => _okCommand ?? (_okCommand = new RelayCommand(OnOkCommand));
        protected override RelayCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(OnCancelCommand));

        private void OnOkCommand()
        {
            var preferences = PreferencesManager.Preferences;
            preferences.UploadFolderId = _uploadFolderId;
            preferences.FileName = FileName;
            preferences.PromptForSettings = PromptForSettings;
            PreferencesManager.Write();

            RequestCloseDialog(PluginDialogResult.FirstButtonPressed);
        }

        private void OnCancelCommand()
        {
            RequestCloseDialog(PluginDialogResult.SecondButtonPressed);
        }
    }
}
