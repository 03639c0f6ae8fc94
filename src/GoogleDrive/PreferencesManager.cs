using System.IO;
using Newtonsoft.Json;

namespace GoogleDrive
{
    /// <summary>
    /// Keeps the preferences as JSON in the module's settings directory.
    /// </summary>
    internal static class PreferencesManager
    {
        private const string PreferencesFileName = "GoogleDrivePreferences.json";
        private static string _directory;

        public static Preferences Preferences { get; private set; } = new Preferences();

        private static string PreferencesPath => Path.Combine(_directory, PreferencesFileName);

        public static void Initialize(string directory)
        {
            _directory = directory;
            Read();
        }

        /// <summary>
        /// A missing or unreadable file gives the defaults.
        /// </summary>
        public static void Read()
        {
            try
            {
                Preferences = JsonConvert.DeserializeObject<Preferences>(File.ReadAllText(PreferencesPath)) ?? new Preferences();
            }
            catch
            {
                Preferences = new Preferences();
            }
        }

        /// <summary>
        /// Writes a temporary file and then puts it in place, so a failed write leaves the old
        /// file whole. Returns false when the file cannot be written.
        /// </summary>
        public static bool Write()
        {
            try
            {
                Directory.CreateDirectory(_directory);
                var temporaryPath = PreferencesPath + ".tmp";
                File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(Preferences, Formatting.Indented));
                if (File.Exists(PreferencesPath))
                {
                    File.Replace(temporaryPath, PreferencesPath, null);
                }
                else
                {
                    File.Move(temporaryPath, PreferencesPath);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
