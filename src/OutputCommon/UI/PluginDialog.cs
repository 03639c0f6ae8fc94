using System.Windows;

namespace OutputCommon.UI
{
	/// <summary>
	/// A window around the given content. It takes its title from the content's view model and
	/// closes with the result the view model asks for.
	/// </summary>
	internal sealed class PluginDialog : Window
	{
		public PluginDialog(FrameworkElement content)
		{
			Content = content;
			DataContext = content.DataContext;
			SizeToContent = SizeToContent.WidthAndHeight;
			ResizeMode = ResizeMode.NoResize;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			SetBinding(TitleProperty, "WindowTitle");

			if (content.DataContext is IRequestWindowOperation operation)
			{
				operation.RequestClose += result => Dispatcher.Invoke(() =>
				{
					Result = result;
					Close();
				});
				operation.RequestForeground += () => Dispatcher.Invoke(() => Activate());
			}
		}

		public PluginDialogResult Result { get; private set; } = PluginDialogResult.DialogClosed;
	}
}
