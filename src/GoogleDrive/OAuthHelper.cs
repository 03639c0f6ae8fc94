using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Http;
using Google.Apis.Services;
using GoogleDrive.Properties;
using Newtonsoft.Json;
using OutputWebUtils;

namespace GoogleDrive
{
    /// <summary>
    /// Signs the user in to Google through the default browser, keeps the tokens and hands Drive
    /// requests a credential that sends and renews the access token.
    /// </summary>
    internal sealed class OAuthHelper
    {
        // The client registered for this plug-in with Google. It is not part of these sources:
        // set it here to sign in against Google's own endpoints.
        private const string ClientId = "";
        private const string ClientSecret = "";

        // What the browser's callback carries the authorization code after.
        private const string CodeMarker = "code=";
        private const string Scopes = "https://www.googleapis.com/auth/drive https://www.googleapis.com/auth/userinfo.email";

        private static OAuthHelper _instance;
        public static OAuthHelper Instance => _instance ?? (_instance = new OAuthHelper());

        // One listener for the browser's callback: a new sign-in cancels one still waiting.
        private readonly DefaultBrowserAuthenticator _authenticator = new DefaultBrowserAuthenticator(CodeMarker, Resources.SIGNIN_RESPONSE_HTML, Resources.ERROR_RESPONSE_HTML);
        private string _refreshToken;
        private string _accessToken;
        private DateTime _accessTokenExpiresUtc;
        private string _userEmail;

        private OAuthHelper()
        {
            // The question asked when a sign-in request keeps failing.
            WebRequestRetryer.SetErrorText(Resources.ERROR_FORM_TITLE_COMMUNICATING, Resources.ERROR_DRIVE_COMMUNICATION);
        }

        /// <summary>
        /// GOOGLE_API_ROOT, when set, points sign-in and Drive at another server than Google's.
        /// </summary>
        private static string ApiRoot => Environment.GetEnvironmentVariable("GOOGLE_API_ROOT");
        private static string AuthUrl => ApiRoot != null ? ApiRoot + "o/oauth2/auth" : "https://accounts.google.com/o/oauth2/auth";
        private static string TokenUrl => ApiRoot != null ? ApiRoot + "token" : "https://oauth2.googleapis.com/token";
        private static string UserInfoUrl => ApiRoot != null ? ApiRoot + "oauth2/v2/userinfo" : "https://www.googleapis.com/oauth2/v2/userinfo";

        public bool IsAuthenticated => !string.IsNullOrEmpty(PreferencesManager.Preferences.RefreshToken);

        public BaseClientService.Initializer GetInitializer()
        {
            return new BaseClientService.Initializer
            {
                HttpClientInitializer = new Credential(),
                ApplicationName = "GoogleDrive",
                BaseUri = ApiRoot != null ? ApiRoot + "drive/v2/" : null
            };
        }

        /// <summary>
        /// Opens the sign-in page in the default browser and reports on a background thread
        /// whether the sign-in and the code exchange succeeded.
        /// </summary>
        public void LoginAsync(Action<bool> completed)
        {
            var redirectUrl = _authenticator.GetRedirectUrl();
            var listener = _authenticator.SignInAsync(new Uri(GetAuthorizationUrl(redirectUrl)));
            Task.Run(async () =>
            {
                listener.Join();
                completed?.Invoke(_authenticator.SignInSuccess && await CompleteSignInAsync(_authenticator.AuthParams, redirectUrl));
            });
        }

        internal static string GetAuthorizationUrl(string redirectUrl)
        {
            return $"{AuthUrl}?response_type=code&access_type=offline&prompt=consent&client_id={Uri.EscapeDataString(ClientId)}" +
                   $"&redirect_uri={Uri.EscapeDataString(redirectUrl)}&scope={Uri.EscapeDataString(Scopes)}";
        }

        /// <summary>
        /// Trades the code in the browser's callback ("/?code=...&amp;scope=...") for tokens and
        /// fetches the account's e-mail.
        /// </summary>
        internal async Task<bool> CompleteSignInAsync(string authParams, string redirectUrl)
        {
            var code = authParams.Substring(authParams.IndexOf(CodeMarker, StringComparison.Ordinal) + CodeMarker.Length).Split('&')[0];
            var tokens = await RequestTokensAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = Uri.UnescapeDataString(code),
                ["redirect_uri"] = redirectUrl
            });
            if (string.IsNullOrEmpty(tokens?.RefreshToken))
            {
                return false;
            }

            using (var requestHelper = new RequestHelper())
            {
                requestHelper.AuthenticateRequests(tokens.AccessToken);
                var userInfo = JsonConvert.DeserializeObject<UserInfo>(await requestHelper.SendGetRequestAsync(UserInfoUrl));
                if (string.IsNullOrEmpty(userInfo?.Email))
                {
                    return false;
                }
                _userEmail = userInfo.Email;
            }
            _refreshToken = tokens.RefreshToken;
            _accessToken = tokens.AccessToken;
            _accessTokenExpiresUtc = DateTime.UtcNow.AddSeconds(tokens.ExpiresIn);
            return true;
        }

        public void SaveStateToPreferences()
        {
            var preferences = PreferencesManager.Preferences;
            preferences.RefreshToken = _refreshToken;
            preferences.AccessToken = _accessToken;
            preferences.AccessTokenExpiresUtc = _accessTokenExpiresUtc;
            preferences.UserEmail = _userEmail;
            PreferencesManager.Write();
        }

        public void SignOut()
        {
            _refreshToken = _accessToken = _userEmail = null;
            _accessTokenExpiresUtc = default;
            SaveStateToPreferences();
        }

        /// <summary>
        /// The stored access token, renewed first with the refresh token when it has expired or
        /// is about to.
        /// </summary>
        private static async Task<string> GetAccessTokenAsync()
        {
            var preferences = PreferencesManager.Preferences;
            if (preferences.AccessTokenExpiresUtc <= DateTime.UtcNow.AddMinutes(1))
            {
                var tokens = await RequestTokensAsync(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = preferences.RefreshToken
                });
                if (!string.IsNullOrEmpty(tokens?.AccessToken))
                {
                    preferences.AccessToken = tokens.AccessToken;
                    preferences.AccessTokenExpiresUtc = DateTime.UtcNow.AddSeconds(tokens.ExpiresIn);
                    PreferencesManager.Write();
                }
            }
            return preferences.AccessToken;
        }

        private static async Task<TokenResponse> RequestTokensAsync(Dictionary<string, string> form)
        {
            form["client_id"] = ClientId;
            form["client_secret"] = ClientSecret;
            using (var requestHelper = new RequestHelper())
            {
                return JsonConvert.DeserializeObject<TokenResponse>(await requestHelper.SendPostRequestAsync(TokenUrl, new FormUrlEncodedContent(form)));
            }
        }

        private sealed class TokenResponse
        {
            [JsonProperty("access_token")] public string AccessToken { get; set; }
            [JsonProperty("refresh_token")] public string RefreshToken { get; set; }
            [JsonProperty("expires_in")] public int ExpiresIn { get; set; }
        }

        private sealed class UserInfo
        {
            [JsonProperty("email")] public string Email { get; set; }
        }

        /// <summary>
        /// Puts the access token on every request of the Drive client it initializes.
        /// </summary>
        private sealed class Credential : IConfigurableHttpClientInitializer, IHttpExecuteInterceptor
        {
            public void Initialize(ConfigurableHttpClient httpClient)
            {
                httpClient.MessageHandler.AddExecuteInterceptor(this);
            }

            public async Task InterceptAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Renewed off the caller's context: a request may block the host's UI thread until it ends.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await Task.Run(GetAccessTokenAsync).ConfigureAwait(false));
            }
        }
    }
}
