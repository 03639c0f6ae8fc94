using System;

namespace GoogleDrive
{
    /// <summary>
    /// What the plug-in keeps between runs: the upload settings and the sign-in state.
    /// </summary>
    internal sealed class Preferences
    {
        public bool PromptForSettings { get; set; } = true;
        public string FileName { get; set; }
        /// <summary>
        /// "0" stands for the root of the drive.
        /// </summary>
        public string UploadFolderId { get; set; }
        public string UserEmail { get; set; }
        public PrivacyLevel Privacy { get; set; } = PrivacyLevel.Link;
        public bool FirstRun { get; set; } = true;

        // Sign-in state, kept by OAuthHelper.
        public string RefreshToken { get; set; }
        public string AccessToken { get; set; }
        public DateTime AccessTokenExpiresUtc { get; set; }
    }
}
