namespace OutputCommon.DataTypes
{
	/// <summary>
	/// Necessary for window negotiation as the host libraries do not want the UI code as a dependency.
	/// </summary>
	internal enum MessageBoxImageEnum
	{
		/// <summary>
		/// Has to keep the same members as the UI message box image it stands for.
		/// </summary>
		None,
		Error,
		Question,
		Warning,
		Information
	}
}
