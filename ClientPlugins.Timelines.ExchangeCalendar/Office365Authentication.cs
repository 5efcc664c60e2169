/*
 * Gets Microsoft identity access tokens and keeps them in a shared Office365Credentials object.
 * RefreshTokenSilentlyAsync loads the stored cache into _tokenCache. It then either signs in
 * interactively or tries a silent token and falls back to interactive sign-in when the library
 * demands user interaction. Cache callbacks move bytes between the library and _tokenCache, and
 * each successful acquisition writes the token, account and cache back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Microsoft.Identity.Client;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        readonly Office365Credentials _globalCredentials;
        /// <summary>
        /// Serialized cache bytes passed between the cache callbacks and the credentials; null
        /// means there is nothing to restore.
        /// </summary>
        byte[]? _tokenCache;
        const string SerializedMsalV3TokenCacheFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync()
        {
            IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder
                .Create(YourAppSecret.ClientId)
                .WithRedirectUri(YourAppSecret.RedirectUri)
                .Build();

            // Only an after-access hook is set here, so the sign-in starts from this instance's
            // empty cache and the hook captures what it writes before the bytes go to the
            // credentials.
            publicClientApplication.UserTokenCache.SetAfterAccess(AfterAccessNotification);
            var authenticationResult = await publicClientApplication.AcquireTokenInteractive(
                YourAppSecret.Scopes
            ).ExecuteAsync();

            _globalCredentials.SetGlobalCredentials(
                authenticationResult,
                _tokenCache,
                SerializedMsalV3TokenCacheFormat);
        }

        /// <summary>
        /// Tries the bytes as MSAL v3 data merged without clearing existing entries, then as ADAL
        /// v3 data; both failures are logged and swallowed, leaving the stored entries out.
        /// </summary>
        void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (_tokenCache != null)
            {
                try
                {
                    args.TokenCache.DeserializeMsalV3(_tokenCache, false);
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(_tokenCache);
                    }
                    catch (Exception secondException)
                    {
                        ApplicationLog.WriteError(secondException);
                    }
                }
            }
        }
        
        void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                // reflect changes in the persistent store
                this._tokenCache = args.TokenCache
                    .SerializeMsalV3();
            }
        }
        
        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
        {
            try
            {
                // Loaded first so BeforeAccessNotification can restore it, and so an unchanged
                // cache is written back as it was.
                _tokenCache = _globalCredentials.SerializedTokenCache;
                
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                    return;
                }
                
                var publicClientApplication = PublicClientApplicationBuilder
                    .Create(YourAppSecret.ClientId)
                    .WithRedirectUri(YourAppSecret.RedirectUri)
                    .Build();

                // Must be set before GetAccountsAsync reads the cache, or no stored account would
                // be found.
                publicClientApplication.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);
                
                var accounts = await publicClientApplication
                    .GetAccountsAsync().ConfigureAwait(false);
                
                // Set after account enumeration, so only changes made by the silent acquisition
                // are captured.
                publicClientApplication.UserTokenCache.SetAfterAccess(AfterAccessNotification);
                
                var result = await publicClientApplication
                    .AcquireTokenSilent(YourAppSecret.Scopes, accounts.FirstOrDefault()).ExecuteAsync();

                _globalCredentials.SetGlobalCredentials(
                    result,
                    _tokenCache,
                    SerializedMsalV3TokenCacheFormat);
            } 
            catch (MsalUiRequiredException) {
                // Stored tokens cannot be renewed without the user, so interactive sign-in
                // replaces the silent attempt.
                await AuthenticateAsync().ConfigureAwait(false);
            }
            catch (Exception exception) {
                // Other failures are only logged; the credentials keep their previous values and
                // the caller sees no exception.
                ApplicationLog.WriteError(exception);
            }
        }
    }
}
