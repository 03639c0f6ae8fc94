namespace OutputUtils
{
	/// <summary>
	/// Encapsulates the preferences and it's persistence as JSON.
	/// </summary>
	/// <typeparam name="T">The preferences class</typeparam>
	public interface IPreferencesManager<out T> where T : class, new()
	{
		/// <summary>
		/// Preferences that the User can change through the options panel.
		/// </summary>
		T Preferences { get; }
	
		/// <summary>
		/// Writes the preferences to the preference file. Must be atomic and not corrupt data.
		/// </summary>
		bool Write();

		/// <summary>
		/// Resets the the preference file to factory default
		/// </summary>
		void ResetPreferences();
	}
}
