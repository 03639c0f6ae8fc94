using System;

namespace OutputCommon.ValidationRules
{
	/// <summary>
	/// Carries nothing: the view revalidates its text when it receives it.
	/// </summary>
	internal sealed class TextValidationArgs : EventArgs
	{
	}
}
