/*
 * Describes the state a sign-in view binds to: the signed-in flag, the username, the display
 * texts, and the sign-in and sign-out commands.
 */
using WPFCommonViewModel.Command;

namespace OutputCommon.UI
{
	internal interface ISignInViewModel
	{
		string SignedInAsText { get; set; }
		string NotSignedInText { get; set; }
		string Username { get; set; }
		bool IsSignedIn { get; set; }
		RelayCommand SignInCommand { get; }
		RelayCommand SignOutCommand { get; }
		string SignInButtonText { get; set; }
		string SignOutButtonText { get; set; }
	}
}
