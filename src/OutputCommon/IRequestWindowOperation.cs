/*
 * Two events by which a type asks its window to come forward, or to close with a dialog result.
 */
using System;
using OutputCommon.UI;

namespace OutputCommon
{
	internal interface IRequestWindowOperation
	{
		event Action RequestForeground;
		event Action<PluginDialogResult> RequestClose;
	}
}
