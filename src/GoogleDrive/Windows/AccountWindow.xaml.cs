/*
 * Shows which account is signed in and lets the user sign in or out. Sign-in runs through
 * OAuthHelper in the browser and reports back on a background thread, so the window hands the
 * result to its dispatcher before it touches any control.
 */
using System.Windows;
using PluginResources = GoogleDrive.Properties.Resources;

namespace GoogleDrive.Windows
{
    /// <summary>
    /// Shows the signed-in account and signs in or out. With autoclose it closes once a sign-in
    /// succeeds.
    /// </summary>
    internal partial class AccountWindow
    {
        private readonly bool _autoclose;

        public AccountWindow(bool autoclose, string productName)
        {
            InitializeComponent();
            _autoclose = autoclose;
            Title = $"{productName} - {Title}";
            ShowAccount();
        }

        private void ShowAccount()
        {
            var signedIn = OAuthHelper.Instance.IsAuthenticated;
            AccountText.Text = signedIn ? PreferencesManager.Preferences.UserEmail : PluginResources.SIGNEDOUT_STATUS_TEXT;
            SignInButton.IsEnabled = !signedIn;
            SignOutButton.IsEnabled = signedIn;
        }

        private void OnSignInClick(object sender, RoutedEventArgs e)
        {
            // Stays disabled until the callback's ShowAccount runs, so a second click cannot start
            // another sign-in meanwhile; a failed sign-in enables it again.
            SignInButton.IsEnabled = false;
            OAuthHelper.Instance.LoginAsync(signedIn => Dispatcher.Invoke(() =>
            {
                if (signedIn)
                {
                    // IsAuthenticated reads the refresh token from the stored preferences, so
                    // saving must come before ShowAccount, or the window would still show signed
                    // out.
                    OAuthHelper.Instance.SaveStateToPreferences();
                }
                ShowAccount();
                // The window may have been closed while the browser was open.
                if (signedIn && _autoclose && IsVisible)
                {
                    Close();
                }
            }));
        }

        private void OnSignOutClick(object sender, RoutedEventArgs e)
        {
            OAuthHelper.Instance.SignOut();
            ShowAccount();
        }
    }
}
