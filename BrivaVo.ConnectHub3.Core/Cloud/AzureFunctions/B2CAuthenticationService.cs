/*
 * Signs users in to Azure AD B2C through MSAL, with one public client app per policy (sign-in,
 * sign-up, password reset), and turns the returned ID token into a CompanyContext. The public
 * entry points first classify the cached account with IsCurrentToken. Depending on the result,
 * they read a token silently, fall back to a username/password sign-in with the ID and password
 * held by the account manager, or return an empty, not-signed-in context. _userFlow and
 * isAuthoritySelected are shared state: SelectAuthority picks the policy whose cache yields a
 * silent token, and later silent calls and SignOutAsync keep using that choice until sign-out
 * clears the flag. The two browser methods build an authorize URL by hand and only launch it.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Microsoft.Identity.Client;
using System.Security.Claims;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions
{
    /// <summary>
    /// Use Identity B2C Service.
    /// </summary>
    internal class B2CAuthenticationService
    {
        /// <summary>
        /// Result of IsCurrentToken. No switch in this class has a DIFFERENT_USER case, so that
        /// value reaches their default branch and is handled like IS_NULL.
        /// </summary>
        private enum TokenCompareResult
        {
            IS_NULL,
            DIFFERENT_USER,
            CURRENT_USER,
            TOKEN_EXPIRED,
        }

        /// <summary>
        /// One client application per policy, keyed by policy name. IsCurrentToken,
        /// SelectAuthority, AcquireAccessToken and SignOutAsync all work on the entry named by
        /// _userFlow.
        /// </summary>
        private readonly Dictionary<string, IPublicClientApplication> _pcas;        
        /// <summary>
        /// Source of CurrentSigninInfo (ID and Password), used both for the account check and for
        /// the username/password re-sign-in.
        /// </summary>
        private readonly AzureAccountManager _accountManager;
        /// <summary>
        /// Key into _pcas for the policy currently in use. It starts as the sign-in policy and is
        /// rewritten while SelectAuthority searches.
        /// </summary>
        private string _userFlow;
        /// <summary>
        /// Set once SelectAuthority finds a policy that gives a silent token, so the search is
        /// skipped afterwards. Only SignOutAsync clears it.
        /// </summary>
        private bool isAuthoritySelected;
        /// <summary>
        /// Attempts left for SignInWithCurrentInfo. Both of its exits set it back to 5, so each
        /// outer call gets five tries.
        /// </summary>
        private int _count = 5;

        // Constructor.
        internal B2CAuthenticationService(AzureAccountManager accountManager)
        {
            _accountManager = accountManager;

            _pcas = new();

            // The sign-in app has no redirect URI; in this class it is only used for silent and
            // username/password calls, never interactively.
            _pcas.Add(
                B2CConstants.PolicySignIn,
                PublicClientApplicationBuilder
                    .Create(B2CConstants.ClientID)
                    .WithB2CAuthority(B2CConstants.AuthoritySignIn)
                    .Build());

            // Sign-up and password reset run AcquireTokenInteractive, so their apps need a
            // redirect URI for the browser to return to.
            _pcas.Add(
                B2CConstants.PolicySignUp,
                PublicClientApplicationBuilder
                    .Create(B2CConstants.ClientID)
                    .WithRedirectUri("http://localhost")
                    .WithB2CAuthority(B2CConstants.AuthoritySignUp)
                    .Build());

            _pcas.Add(
                B2CConstants.PolicyResetPassword,
                PublicClientApplicationBuilder
                    .Create(B2CConstants.ClientID)
                    .WithRedirectUri("http://localhost")
                    .WithB2CAuthority(B2CConstants.AuthorityResetPassword)
                    .Build());

            _userFlow = B2CConstants.PolicySignIn;

            // Only the sign-in app's cache is tied to the token file here, so the startup check
            // can find a saved account. SelectAuthority binds the other caches to the same file as
            // it tries them.
            TokenCacheHelper.Bind(_pcas[B2CConstants.PolicySignIn].UserTokenCache);
        }

        /// <summary>
        /// Sign In. UI is not displayed.
        /// </summary>
        /// <returns> Internal result of authentication. "SignIn Label", "Compony Identifier", "Email Address" </returns>
        public async Task<CompanyContext> SignInSilentlyAsync()
        {
            try
            {
                // CURRENT_USER reads the context silently. An expired token goes through the
                // credential re-sign-in, and anything else, including DIFFERENT_USER, gives an
                // empty context.
                switch (await IsCurrentToken())
                {
                    case TokenCompareResult.CURRENT_USER:
                        // Passing the sign-in policy explicitly bypasses SelectAuthority and its
                        // cached choice.
                        return await AcquireCompanyContext(B2CConstants.PolicySignIn);

                    case TokenCompareResult.TOKEN_EXPIRED:
                        // Throwing here sends the expired case into the catch below, so it shares
                        // one recovery path with MSAL's own UI-required failures from the silent
                        // call.
                        throw new MsalUiRequiredException("INVALID_GRANT", "old account token.");

                    case TokenCompareResult.IS_NULL:
                    default:
                        return new CompanyContext { CompanyIdentifier = string.Empty, EmailAddress = string.Empty, IsSignin = false };
                }
            }
            catch (MsalUiRequiredException)
            {
                // Retry sign-in with old password when refresh token has expired.
                var context = await SignInWithCurrentInfo();
                // After the username/password sign-in, the current sign-in info is handed back to
                // the account manager before the context is returned.
                await _accountManager.SetSigninInfo(_accountManager.CurrentSigninInfo);
                return context;
            }
            catch (HttpRequestException)
            {
                //Offline
                return new CompanyContext { CompanyIdentifier = string.Empty, EmailAddress = string.Empty, IsSignin = false };
            }
        }

        /// <summary>
        /// Sign in interactively.
        /// </summary>
        /// <returns>Internal result of authentication. "SignIn Label", "Compony Identifier", "Email Address"</returns>
        public async Task<CompanyContext> SignInInteractivelyAsync()
        {
            try
            {
                // No browser is shown here; sign-in uses the stored ID and password through the
                // username/password flow.
                var context = await SignInWithCurrentInfo();
                await _accountManager.SetSigninInfo(_accountManager.CurrentSigninInfo);
                return context;
            }
            catch (MsalUiRequiredException)
            {
                //Token invalid
                return new CompanyContext { CompanyIdentifier = string.Empty, EmailAddress = string.Empty, IsSignin = false };
            }
            catch (HttpRequestException)
            {
                //Offline
                return new CompanyContext { CompanyIdentifier = string.Empty, EmailAddress = string.Empty, IsSignin = false };
            }
        }

        /// <summary>
        /// Test Methond for W2I Server. UI is not displayed.
        /// </summary>
        /// <returns></returns>
        public async Task<CompanyContext> AcquireCompanyContextSilently()
        {
            try
            {
                switch (await IsCurrentToken())
                {
                    case TokenCompareResult.CURRENT_USER:
                        // No policy is passed, so SelectAuthority decides which app's cache
                        // supplies the token.
                        return await AcquireCompanyContext();

                    case TokenCompareResult.TOKEN_EXPIRED:
                        // An expired token triggers a credential sign-in rather than an error.
                        return await SignInInteractivelyAsync();

                    case TokenCompareResult.IS_NULL:
                    default:
                        return new CompanyContext { CompanyIdentifier = string.Empty, EmailAddress = string.Empty, IsSignin = false };
                }
            }
            catch (HttpRequestException)
            {
                //Offline
                return new CompanyContext { CompanyIdentifier = string.Empty, EmailAddress = string.Empty, IsSignin = false };
            }
        }

        /// <summary>
        /// Register new company.
        /// </summary>
        /// <returns>Internal result of authentication. "SignIn Label", "Compony Identifier", "Email Address"</returns>
        public async Task<CompanyContext> SignUpAsync()
        {
            try
            {
                // ForceLogin makes B2C show its page even if a browser session exists. Only
                // HttpRequestException is caught; any other exception, such as a cancelled dialog,
                // reaches the caller.
                return ParseAuthResult2CompanyContext(await _pcas[B2CConstants.PolicySignUp]
                    .AcquireTokenInteractive(B2CConstants.Scopes)
                    .WithPrompt(Prompt.ForceLogin)
                    .WithB2CAuthority(B2CConstants.AuthoritySignUp)
                    .ExecuteAsync());
            }
            catch (HttpRequestException)
            {
                //Offline
                return new CompanyContext { CompanyIdentifier = string.Empty, EmailAddress = string.Empty, IsSignin = false };
            }
        }

        /// <summary>
        /// Register new company from Mac.
        /// </summary>
        /// <returns>True if the browser was launched.</returns>
        public bool SignUpForMac()
        {
            try
            {
                // OAuth scopes are space-separated, so the array is joined with spaces and then
                // percent-escaped as one value.
                var scope = string.Join(" ", B2CConstants.Scopes);
                // Requests an authorization code from the sign-up policy's authorize endpoint,
                // with prompt=login to force the sign-up page.
                var authUrl = $"{B2CConstants.AuthoritySignUp}/oauth2/v2.0/authorize?" +
                              $"scope={Uri.EscapeDataString(scope)}&" +
                              $"client_id={Uri.EscapeDataString(B2CConstants.ClientID)}&" +
                              $"response_type=code&" +
                              $"redirect_uri={Uri.EscapeDataString("https://connect.brivavo.com")}&" +
                              $"prompt=login&" +
                              $"x-client-SKU=MSAL.NetCore&";

                // Launch browser
                Process.Start(new ProcessStartInfo
                {
                    FileName = authUrl,
                    UseShellExecute = true
                });
                // True only means Process.Start returned without throwing; it says nothing about
                // whether sign-up finished.
                return true;
            }
            catch (Exception)
            {
                // Any failure to build the URL or start the shell handler is reported as false.
                return false;
            }
        }

        /// <summary>
        /// Get access token.
        /// </summary>
        /// <returns>access token.</returns>
        public async Task<string> AccessToken()
        {
            try
            {
                // Uses the same classification as SignInSilentlyAsync, but CURRENT_USER reads the
                // token from the _userFlow app, which SelectAuthority may have set to a policy
                // other than sign-in.
                switch (await IsCurrentToken())
                {
                    case TokenCompareResult.CURRENT_USER:
                        return await AcquireAccessToken();

                    case TokenCompareResult.TOKEN_EXPIRED:
                        // Routes the expired case into the retry below.
                        throw new MsalUiRequiredException("INVALID_GRANT", "old account token.");

                    case TokenCompareResult.IS_NULL:
                    default:
                        return string.Empty;
                }
            }
            catch (MsalUiRequiredException)
            {
                // Retry chain: sign in with the stored credentials, pass the info to the account
                // manager, then read the token silently again. Any failure along this chain yields
                // an empty string.
                try
                {
                    await SignInWithCurrentInfo();
                    await _accountManager.SetSigninInfo(_accountManager.CurrentSigninInfo);
                    return await AcquireAccessToken();
                }
                catch
                {
                    return string.Empty;
                }
            }
        }       

        /// <summary>
        /// Check the logged-in account and type of token.
        /// </summary>
        /// <returns> Result of check</returns>
        private async Task<TokenCompareResult> IsCurrentToken()
        {
            try
            {
                // Takes the first cached account for the current user flow; an empty cache means
                // nobody is signed in.
                var account = (await _pcas[_userFlow].GetAccountsAsync(_userFlow)).FirstOrDefault();
                if (account == null)
                {
                    Utility.Log.logger.Info("IsCurrentToken result : Signout");
                    return TokenCompareResult.IS_NULL;
                }    

                // The cached account's object id must appear in the current sign-in ID; otherwise
                // the cache holds someone else's account.
                var objectId = account.GetTenantProfiles().First().Oid;
                if (!_accountManager.CurrentSigninInfo.ID.Contains(objectId))
                {
                    Utility.Log.logger.Info("IsCurrentToken result : Token mismatch");
                    return TokenCompareResult.DIFFERENT_USER;
                }

                // Expiration time is in the result as Unix time.
                var expiration = account.GetTenantProfiles().First().ClaimsPrincipal.Claims.FirstOrDefault(claim => claim.Type == "exp");
                if (expiration == null)
                {
                    Utility.Log.logger.Info("IsCurrentToken result : Invalid token");                
                    return TokenCompareResult.IS_NULL;
                }

                // A non-numeric or out-of-range "exp" throws here, and the catch below reports it
                // as IS_NULL.
                var date = DateTimeOffset.FromUnixTimeSeconds(int.Parse(expiration.Value));
                // Shifting to +09:00 only changes how the time is shown; the comparison below uses
                // the same instant.
                date = date.ToOffset(new TimeSpan(9, 0, 0)); //JST normalization
                var str = date.ToString("yyyy-MM-dd HH:mm:ss");
                if (date < DateTimeOffset.Now)
                {
                    Utility.Log.logger.Info("IsCurrentToken result : Expired token");                
                    return TokenCompareResult.TOKEN_EXPIRED;
                }

                return TokenCompareResult.CURRENT_USER;
            }
            catch (Exception)
            {
                // Any failure, such as an account with no tenant profile, is treated as signed
                // out.
                Utility.Log.logger.Info("IsCurrentToken result : Unknown error");
                return TokenCompareResult.IS_NULL;
            }
        }

        /// <summary>
        /// Select authority based on Policy. 
        /// </summary>
        /// <returns>Status of login</returns>
        private async Task<string> SelectAuthority()
        {
            // The first successful search is reused until SignOutAsync resets the flag.
            if (isAuthoritySelected)
            {
                return _userFlow;
            }

            // Tries each policy in dictionary order, binding that app's cache to the shared token
            // file before asking it for a token.
            foreach (var p in _pcas)
            {
                _userFlow = p.Key;
                TokenCacheHelper.Bind(_pcas[_userFlow].UserTokenCache);

                try
                {
                    // With no cached account, MSAL throws MsalUiRequiredException from the silent
                    // call, which moves on to the next policy.
                    var account = (await _pcas[_userFlow].GetAccountsAsync(_userFlow)).FirstOrDefault();
                    await _pcas[_userFlow]
                        .AcquireTokenSilent(B2CConstants.Scopes, account)
                        .WithB2CAuthority(B2CConstants.AuthorityBase + _userFlow)
                        .ExecuteAsync();
                }
                catch (MsalUiRequiredException)
                {
                    // Only UI-required failures skip a policy; any other exception leaves this
                    // method.
                    continue;
                }

                isAuthoritySelected = true;
                break;
            }

            // If no policy succeeded, _userFlow stays at the last policy tried and the flag stays
            // false, so the next call searches again.
            return _userFlow;
        }

        /// <summary>
        /// Get internal login results. 
        /// </summary>
        /// <param name="userFlow">Policy used to login</param>
        /// <returns>internal result of authentication</returns>

        private async Task<CompanyContext> AcquireCompanyContext(string? userFlow = null)
        {
            // A null argument lets SelectAuthority choose; SignInSilentlyAsync passes the sign-in
            // policy instead.
            if (userFlow == null)
            {
                userFlow = await SelectAuthority();
            }
            var account = (await _pcas[userFlow].GetAccountsAsync(userFlow)).FirstOrDefault();

            // The silent call's authority is built from AuthorityBase plus the policy name,
            // matching how the app was created. MsalUiRequiredException is left for the caller to
            // handle.
            return ParseAuthResult2CompanyContext(await _pcas[userFlow]
                .AcquireTokenSilent(B2CConstants.Scopes, account)
                .WithB2CAuthority(B2CConstants.AuthorityBase + userFlow)
                .ExecuteAsync());
        }

        /// <summary>
        /// Get token.
        /// </summary>
        /// <returns></returns>
        private async Task<string> AcquireAccessToken()
        {
            var account = (await _pcas[_userFlow].GetAccountsAsync(_userFlow)).FirstOrDefault();
            // Returns only the access token string; MSAL exceptions propagate to AccessToken,
            // which catches UI-required failures.
            return (await _pcas[_userFlow]
                .AcquireTokenSilent(B2CConstants.Scopes, account)
                .WithB2CAuthority(B2CConstants.AuthorityBase + _userFlow)
                .ExecuteAsync()).AccessToken;
        }

        /// <summary>
        /// Reset Passwrod.
        /// </summary>
        /// <returns>updated Compony Identifier</returns>
        public async Task<CompanyContext> ResetPasswordAsync()
        {
           try
            {
                // NoPrompt leaves it to B2C which pages to show; the result is parsed exactly like
                // a sign-in.
                return ParseAuthResult2CompanyContext(await _pcas[B2CConstants.PolicyResetPassword]
                    .AcquireTokenInteractive(B2CConstants.Scopes)
                    .WithPrompt(Prompt.NoPrompt)
                    .WithB2CAuthority(B2CConstants.AuthorityResetPassword)
                    .ExecuteAsync());
            }
            catch (HttpRequestException)
            {
                //Offline
                return new CompanyContext { CompanyIdentifier = string.Empty, EmailAddress = string.Empty, IsSignin = false };
            }
        }

        /// <summary>
        /// Reset password from Mac.
        /// </summary>
        /// <returns>True if the browser was launched.</returns>
        public bool ResetPasswordAsyncForMac()
        {
            try
            {
                var scope = string.Join(" ", B2CConstants.Scopes);
                // Same request shape as SignUpForMac, but against the reset-password authority and
                // without prompt=login.
                var authUrl = $"{B2CConstants.AuthorityResetPassword}/oauth2/v2.0/authorize?" +
                              $"scope={Uri.EscapeDataString(scope)}&" +
                              $"client_id={Uri.EscapeDataString(B2CConstants.ClientID)}&" +
                              $"response_type=code&" +
                              $"redirect_uri={Uri.EscapeDataString("https://connect.brivavo.com")}&";

                // Launch browser
                Process.Start(new ProcessStartInfo
                {
                    FileName = authUrl,
                    UseShellExecute = true
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Limited re-certification within 5 times.
        /// </summary>
        /// <returns>SignIn with old account information.</returns>
        private async Task<CompanyContext> SignInWithCurrentInfo()
        {
            // Budget exhausted. The counter is restored for the next caller and a new
            // CompanyContext, not filled in by this method, is returned.
            if (_count == 0)
            {
                Utility.Log.logger.Error("Failed to recertificate 5 times.");
                _count = 5;
                return new CompanyContext();
            }

            try
            {
                // Username/password token request against the sign-in app, using the ID and
                // password from the account manager.
                var ar = await _pcas[B2CConstants.PolicySignIn]
                 .AcquireTokenByUsernamePassword(B2CConstants.Scopes, _accountManager.CurrentSigninInfo.ID, _accountManager.CurrentSigninInfo.Password)
                 .ExecuteAsync();
                // Success restores the full budget.
                _count = 5;
                return ParseAuthResult2CompanyContext(ar);
            }
            catch (Exception)
            {
                Utility.Log.logger.Info("Failed to recertificate.");
                // Any failure, wrong password included, costs one try and a one-second wait before
                // recursing. Starting at 5, five failures bring the count to 0 and the sixth call
                // returns, about five seconds in all.
                _count--;
                await System.Threading.Tasks.Task.Delay(1000);

                return await SignInWithCurrentInfo();
            }
        }

        /// <summary>
        /// SignOut.
        /// </summary>
        /// <returns>Empty internal result of authentication.</returns>
        public async Task<CompanyContext> SignOutAsync()
        {
            // Removes the accounts one at a time, re-reading the list after each removal, until
            // the _userFlow app's cache is empty.
            var accounts = await _pcas[_userFlow].GetAccountsAsync();
            while (accounts.Any())
            {
                await _pcas[_userFlow].RemoveAsync(accounts.FirstOrDefault());
                accounts = await _pcas[_userFlow].GetAccountsAsync();
            }
            // Clearing the flag makes the next silent call search for a policy again.
            isAuthoritySelected = false;

            Utility.Log.logger.Info("Sign out.");

            return new CompanyContext { IsSignin = false };
        }

        /// <summary>
        /// Decode a Base64Url string.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string Base64UrlDecode(string s)
        {
            // Maps the URL-safe characters back to the standard Base64 alphabet.
            s = s.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four. For example, length 10 gives (4 − 10 % 4) % 4 = 2, so
            // two '=' and length 12; length 8 gives 0 and is left unchanged.
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');

            var arrayBase64UrlDecode = Convert.FromBase64String(s);
            // The decoded bytes are the token payload's JSON text in UTF-8.
            return System.Text.Encoding.UTF8.GetString(arrayBase64UrlDecode, 0, arrayBase64UrlDecode.Length);
        }

        /// <summary>
        /// Parse Auth result.
        /// </summary>
        /// <param name="ar"></param>
        /// <returns></returns>
        private static CompanyContext ParseAuthResult2CompanyContext(AuthenticationResult ar)
        {
            // Extract token information.
            var context = new CompanyContext();

            try
            {
                // Claims come from the ID token's payload; the access token is not inspected.
                var idToken = ParseIdToken(ar.IdToken);
                // The token's object id becomes the company identifier and its name claim becomes
                // the company name.
                context.CompanyIdentifier = JsonParser.ToObject<string>(idToken["oid"]) ?? string.Empty;
                context.CompanyName = JsonParser.ToObject<string>(idToken["name"]) ?? string.Empty;

                // "emails" is an array claim and only its first entry is used. An empty array
                // throws and lands in the catch below.
                if (idToken["emails"] is JArray emails)
                {
                    context.EmailAddress = emails[0].ToString();
                }

                // IsSignin is true only when identifier, name and email are all non-empty.
                if (string.IsNullOrEmpty(context.CompanyIdentifier) ||
                    string.IsNullOrEmpty(context.CompanyName) ||
                    string.IsNullOrEmpty(context.EmailAddress))
                {
                    context.IsSignin = false;
                }
                else
                {
                    context.IsSignin = true;
                }
            }
            catch (Exception)
            {
                //Invalid Token or old Token.
            }

            // After an exception, the context keeps whatever fields were filled before it, and
            // IsSignin is not set by this method.
            return context;
        }

        /// <summary>
        /// Takes the middle, payload segment of the dot-separated token. A token with no dot throws
        /// IndexOutOfRangeException, which ParseAuthResult2CompanyContext catches.
        /// </summary>
        private static JObject ParseIdToken(string idToken)
        {
            idToken = idToken.Split('.')[1];
            idToken = Base64UrlDecode(idToken);
            return JsonParser.FromObject<JObject>(idToken) ?? new JObject();
        }
    }
}
