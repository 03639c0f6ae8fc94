/*
 * Binds the view to the given settings view model as its data context.
 */
namespace OutputCommon.UI
{
	internal partial class UploadSettingsDialogContent
	{
		public UploadSettingsDialogContent(UploadSettingsVm viewModel)
		{
			InitializeComponent();
			DataContext = viewModel;
		}
	}
}
