/*
 * Names how a plugin dialog ended: closed, or one of three buttons pressed.
 */
namespace OutputCommon.UI
{
	internal enum PluginDialogResult
	{
		DialogClosed,
		FirstButtonPressed,
		SecondButtonPressed,
		ThirdButtonPressed
	}
}
