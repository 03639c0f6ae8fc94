/*
 * Holds the state of the upload settings dialog in properties that raise PropertyChanged on every
 * set. It gives the view the subclass's OK and Cancel commands. A subclass closes the dialog
 * through RequestCloseDialog, whose event PluginDialog turns into its Result and a Close.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WPFCommonViewModel.Command;

namespace OutputCommon.UI
{
	/// <summary>
	/// The upload settings the dialog shows, and its OK and Cancel commands. The subclass sets the
	/// values and asks the dialog to close.
	/// </summary>
	internal abstract class UploadSettingsVm : IRequestWindowOperation, INotifyPropertyChanged
	{
		private string _windowTitle;
		private string _fileName;
		private string _folderName;
		private bool _showFileNamePrompt;
		private bool _promptForSettings;
		private bool _doneLoadingFolders;

		protected UploadSettingsVm(string okButtonText)
		{
			OkButtonText = okButtonText;
		}

		public event Action RequestForeground;
		public event Action<PluginDialogResult> RequestClose;
		public event PropertyChangedEventHandler PropertyChanged;

		public string OkButtonText { get; }
		public string WindowTitle { get => _windowTitle; set => Set(ref _windowTitle, value); }
		public string FileName { get => _fileName; set => Set(ref _fileName, value); }
		public string FolderName { get => _folderName; set => Set(ref _folderName, value); }
		public bool ShowFileNamePrompt { get => _showFileNamePrompt; set => Set(ref _showFileNamePrompt, value); }
		public bool PromptForSettings { get => _promptForSettings; set => Set(ref _promptForSettings, value); }
		public bool DoneLoadingFolders { get => _doneLoadingFolders; set => Set(ref _doneLoadingFolders, value); }

		/// <summary>
		/// Each subclass supplies these commands, and the view reaches them through the public
		/// wrappers below.
		/// </summary>
		protected abstract RelayCommand OkCommand { get; }
		protected abstract RelayCommand CancelCommand { get; }

		// What the view binds its buttons to.
		public RelayCommand OkButtonCommand => OkCommand;
		public RelayCommand CancelButtonCommand => CancelCommand;

		protected void RequestCloseDialog(PluginDialogResult result)
		{
			// With no dialog listening, the request does nothing.
			RequestClose?.Invoke(result);
		}

		/// <summary>
		/// The name comes from the calling property, so setting FileName raises "FileName", and it
		/// is raised even when the value has not changed.
		/// </summary>
		private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
