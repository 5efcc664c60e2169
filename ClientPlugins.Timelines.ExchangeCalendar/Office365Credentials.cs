/*
 * Holds the current access token, its UTC expiry, the account name and the serialized token cache.
 * These are filled either from a fresh sign-in result or from stored timeline options.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }
        internal string? AccessToken { get; private set; }
        internal string? Email { get; private set; }
        internal byte[]? SerializedTokenCache { get; private set; }
        internal string? SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// Sets everything except the cache format, which stays null.
        /// </summary>
        public Office365Credentials(DateTimeOffset validUntilUtc, string? accessToken, string? email, 
            byte[]? serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            Email = email;
            AccessToken = accessToken;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {

        }
        
        public void SetGlobalCredentials(AuthenticationResult authResult, 
            byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // ExpiresOn is converted to UTC, so ValidUntilUtc holds the same instant with a zero
            // offset.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // Only FormatException is caught; an unparsable stored expiry becomes MinValue,
                // the earliest possible instant.
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                ValidUntilUtc = DateTimeOffset.MinValue;
            }
            // Email is not restored here and keeps whatever value it already had.
            AccessToken = timeline.AccessToken;
            // Each stored element is cast to byte to rebuild the cache array.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(i => (byte)i).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
