/*
 * Caches DocuSign access tokens for the integration user and for individual users, and asks a
 * supplied request delegate for new ones only when the cached ones are close to expiry.
 * AuthenticationData mirrors a JSON payload that carries a token text. DocuSignTokens is the
 * cached record, and its AccessToken, UserId and ExpirationTime decide whether
 * DocuSignTokenProvider may reuse it. The provider guards both caches with one state lock and
 * keeps a generation counter that Reset advances, so a request started before a reset still
 * returns its result but never stores it. DocuSignDashboardHelper renders the integration user's
 * sign-in state with a button bound to an authentication command.
 */
using DocuSign.eSign.Api;
using System.Collections.Generic;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Domain.ConfigurationStorage;
using MFiles.VAF.Configuration.JsonEditor;
using System.Web;
using System.Net.Http;
using System;
using System.Runtime.Serialization.Json;
using System.Linq;
using DocuSign.eSign.Client;
using MFiles.VAF.Common.Licensing;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFilesAPI;
using MFiles.VAF.Configuration.Logging;
using System.Threading;
using System.Collections.Concurrent;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Configuration.AdminConfigurations;

namespace DocuSignVaultApp
{
    /// <summary>
    /// The nested types follow the shape of the JSON document, and Newtonsoft maps fields by member
    /// name, so renaming a property changes which JSON field fills it.
    /// </summary>
    public class AuthenticationData
    {
        public Type __type { get; set; }
        public string configurationName { get; set; }
        public IList<Output> output { get; set; }
        public class Type
        {
            public string name { get; set; }
            public int version { get; set; }
        }
        public class Output
        {
            public string name { get; set; }
            public Value value { get; set; }
            public class Value
            {
                public string dataType { get; set; }
                /// <summary>
                /// Pins the JSON field name for this property so that it does not depend on the
                /// member's spelling.
                /// </summary>
                [Newtonsoft.Json.JsonProperty("value")]
                public TokenValue value { get; set; }
                public class TokenValue
                {
                    public string text { get; set; }
                }
            }
        }
    }
    
    /// <summary>
    /// Holds one access token together with the user it was issued for; the provider overwrites
    /// UserId after every request, so the value is the requested ID, not anything taken from the
    /// response.
    /// </summary>
    public class DocuSignTokens
    {
        public string AccessToken { get; set; }

        public int ExpiresIn { get; set; }

        public string TokenType { get; set; }

        /// <summary>
        /// Every check compares this with DateTime.UtcNow, so it must hold a UTC time for the
        /// expiry logic to be right.
        /// </summary>
        public DateTime ExpirationTime { get; set; }

        public string UserId { get; set; }

        public string AccountBaseUri { get; set; }

        /// <summary>
        /// Treats the token as expired 120 seconds early: a token ending at 12:00:00 UTC counts as
        /// expired from 11:58:00. The provider uses this only to prune the user cache.
        /// </summary>
        public bool IsExpired()
        {
            // Check if the token has expired. We use a 120 second
            // buffer to account for clock skew or other time-sensitive
            // delays that might occur after the check.
            return DateTime.UtcNow.AddSeconds(120) >= ExpirationTime;
        }
    }

    /// <summary>
    /// stateLock guards integrationTokens, userTokens and generation. The separate request locks
    /// let only one request run per user, and one for the integration user, without holding
    /// stateLock during the network call.
    /// </summary>
    public class DocuSignTokenProvider
    {
        /// <summary>
        /// Integration tokens are renewed when 30 minutes or less remain, and user tokens when 2
        /// minutes or less remain. MinimumValiditySeconds is the least remaining life a token must
        /// have to be handed out as a fallback.
        /// </summary>
        public const int IntegrationTokenRenewalMarginSeconds = 1800;
        public const int UserTokenRenewalMarginSeconds = 120;
        public const int MinimumValiditySeconds = 120;

        private readonly Func<string, DocuSignTokens> requestTokens;
        private readonly Func<string> getIntegrationUserId;
        private readonly object stateLock = new object();
        private readonly object integrationRequestLock = new object();
        /// <summary>
        /// One lock object per user ID, created on first use and compared ignoring case like the
        /// token cache, so "A" and "a" share a lock and a cache entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> userRequestLocks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DocuSignTokens> userTokens =
            new Dictionary<string, DocuSignTokens>(StringComparer.OrdinalIgnoreCase);
        private DocuSignTokens integrationTokens;
        /// <summary>
        /// Reset increments this. A request reads it first and stores its result only if the value
        /// is unchanged when the result arrives.
        /// </summary>
        private int generation;

        public DocuSignTokenProvider(Func<string, DocuSignTokens> requestTokens, Func<string> getIntegrationUserId)
        {
            this.requestTokens = requestTokens ?? throw new ArgumentNullException(nameof(requestTokens));
            this.getIntegrationUserId = getIntegrationUserId ?? throw new ArgumentNullException(nameof(getIntegrationUserId));
        }

        /// <summary>
        /// Read under stateLock so callers always get a complete reference; the tokens returned may
        /// belong to an earlier integration user ID.
        /// </summary>
        public DocuSignTokens CurrentIntegrationTokens
        {
            get
            {
                lock (stateLock)
                {
                    return integrationTokens;
                }
            }
        }

        /// <summary>
        /// Returns the cached tokens while more than 1800 seconds remain. Below that it tries to
        /// renew, and if the current tokens still have more than 120 seconds they serve as the
        /// fallback. Example: with 20 minutes left, 1200 is under 1800 so renewal starts, but 1200
        /// is over 120, so a thread that finds another renewal running returns the current tokens
        /// at once instead of waiting.
        /// </summary>
        public DocuSignTokens GetIntegrationTokens()
        {
            // The integration user ID is read on every call, so cached tokens issued for a
            // different ID fail IsUsable and get replaced.
            var userId = getIntegrationUserId();
            var currentTokens = CurrentIntegrationTokens;

            if (IsUsable(currentTokens, userId, IntegrationTokenRenewalMarginSeconds))
            {
                return currentTokens;
            }

            bool canUseCurrentTokensIfRefreshFails = IsUsable(currentTokens, userId, MinimumValiditySeconds);
            bool lockWasTaken = false;
            try
            {
                // A caller may skip the renewal only when there is a fallback. Otherwise it blocks
                // until any renewal in progress is done, so it ends up with fresh tokens.
                if (canUseCurrentTokensIfRefreshFails)
                {
                    Monitor.TryEnter(integrationRequestLock, ref lockWasTaken);
                }
                else
                {
                    Monitor.Enter(integrationRequestLock, ref lockWasTaken);
                }

                // TryEnter failed because another thread is already renewing, and the current
                // tokens are still good for more than 120 seconds.
                if (!lockWasTaken)
                {
                    return currentTokens;
                }

                // Read again after taking the lock, because the thread that held the lock may have
                // just stored new tokens.
                currentTokens = CurrentIntegrationTokens;
                if (IsUsable(currentTokens, userId, IntegrationTokenRenewalMarginSeconds))
                {
                    return currentTokens;
                }

                // Captured before the request so that a Reset during the call can be detected once
                // it returns.
                int requestGeneration = CurrentGeneration();
                DocuSignTokens requestedTokens;
                try
                {
                    // If the current tokens are too close to expiry to fall back on, the exception
                    // filter does not match and the exception reaches the caller.
                    requestedTokens = RequestTokensFor(userId);
                }
                catch (Exception)
                when (IsUsable(currentTokens, userId, MinimumValiditySeconds))
                {
                    // The current token is still valid for the immediate request, so a
                    // failed proactive renewal must not discard the existing token.
                    return currentTokens;
                }

                // A null response, a blank access token, or one with 120 seconds or less left
                // fails this check.
                if (!IsUsable(requestedTokens, userId, MinimumValiditySeconds))
                {
                    // If the new response is unusable, keep still-usable cached tokens;
                    // otherwise return the failure to the caller.
                    return IsUsable(currentTokens, userId, MinimumValiditySeconds)
                        ? currentTokens
                        : requestedTokens;
                }

                lock (stateLock)
                {
                    // A disconnect/reset during an in-flight request invalidates the result.
                    if (requestGeneration == generation)
                    {
                        integrationTokens = requestedTokens;
                    }
                }
                // The new tokens are returned even when a reset kept them from being stored.
                return requestedTokens;
            }
            finally
            {
                if (lockWasTaken)
                {
                    Monitor.Exit(integrationRequestLock);
                }
            }
        }

        /// <summary>
        /// Per-user version with a 120 second renewal margin and no fallback. Request exceptions
        /// reach the caller, and an unusable response is returned without being cached.
        /// </summary>
        public DocuSignTokens GetUserTokens(string userId)
        {
            // The ID is the key of both the lock dictionary and the token cache, so a null or
            // empty ID is rejected up front.
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("DocuSign user ID is required.", nameof(userId));
            }

            var currentTokens = StoredUserTokens(userId);
            if (IsUsable(currentTokens, userId, UserTokenRenewalMarginSeconds))
            {
                return currentTokens;
            }

            // Locking per user lets requests for different users run in parallel. Concurrent
            // callers for the same user wait here and then, through the second check, reuse the
            // first caller's result.
            var requestLock = userRequestLocks.GetOrAdd(userId, key => new object());
            lock (requestLock)
            {
                currentTokens = StoredUserTokens(userId);
                if (IsUsable(currentTokens, userId, UserTokenRenewalMarginSeconds))
                {
                    return currentTokens;
                }

                int requestGeneration = CurrentGeneration();
                var requestedTokens = RequestTokensFor(userId);
                lock (stateLock)
                {
                    if (requestGeneration == generation
                        && IsUsable(requestedTokens, userId, UserTokenRenewalMarginSeconds))
                    {
                        // Prunes entries that IsExpired reports before adding the new one, so
                        // tokens of users who stopped signing in do not pile up.
                        RemoveExpiredUserTokens();
                        userTokens[userId] = requestedTokens;
                    }
                }
                return requestedTokens;
            }
        }

        /// <summary>
        /// Clears both caches and advances the generation, so no request already in flight can
        /// store its result.
        /// </summary>
        public void Reset()
        {
            lock (stateLock)
            {
                generation++;
                integrationTokens = null;
                userTokens.Clear();
            }
        }

        /// <summary>
        /// Stamps the requested user ID onto the response; IsUsable later matches against this
        /// value.
        /// </summary>
        private DocuSignTokens RequestTokensFor(string userId)
        {
            var tokens = requestTokens(userId);
            if (tokens != null)
            {
                tokens.UserId = userId;
            }
            return tokens;
        }

        private DocuSignTokens StoredUserTokens(string userId)
        {
            lock (stateLock)
            {
                return userTokens.TryGetValue(userId, out var tokens) ? tokens : null;
            }
        }

        private int CurrentGeneration()
        {
            lock (stateLock)
            {
                return generation;
            }
        }

        /// <summary>
        /// Runs only while stateLock is held. The keys go into a list first because a Dictionary
        /// cannot be changed while it is being enumerated.
        /// </summary>
        private void RemoveExpiredUserTokens()
        {
            var expired = userTokens
                .Where(pair => pair.Value == null || pair.Value.IsExpired())
                .Select(pair => pair.Key)
                .ToList();
            foreach (var key in expired)
            {
                userTokens.Remove(key);
            }
        }

        /// <summary>
        /// Usable means present, non-blank, issued for this user ID (ignoring case) and valid for
        /// more than marginSeconds from now. Example: a token expiring in 100 seconds, checked with
        /// a 120 second margin, gives now+120 later than expiry, so the result is false.
        /// </summary>
        private static bool IsUsable(DocuSignTokens tokens, string userId, int marginSeconds)
        {
            if (tokens == null || string.IsNullOrWhiteSpace(tokens.AccessToken))
            {
                return false;
            }

            if (!string.Equals(tokens.UserId, userId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return DateTime.UtcNow.AddSeconds(marginSeconds) < tokens.ExpirationTime;
        }
    }

    public class AzureConfiguration
    {
        public string ClientId { get; set; }
        public string Scope { get; set; }
        public string RedirectUri { get; set; }
        public string AuthorizationEndpoint { get; set; }
    }

    public class DocuSignDashboardHelper
    {
        /// <summary>
        /// An empty errorMessage shows the integration user as authenticated with a Reauthenticate
        /// button. Any other text switches to the error style, an Authenticate button, and the text
        /// returned by DocuSignAuthorization.UserReadableErrorMessage.
        /// </summary>
        public static DashboardPanel GetAuthenticationPanel(in string errorMessage, CustomDomainCommand authenticationCommand)
        {
            var buttonText = "Reauthenticate";
            var authenticationStatus = "authenticated.";
            var authenticationStyle = "status-ok";
            if (!string.IsNullOrEmpty(errorMessage))
            {
                var friendlyError = DocuSignAuthorization.UserReadableErrorMessage(errorMessage);
                buttonText = "Authenticate";
                authenticationStatus = $"not authenticated. <br /> {friendlyError}";
                authenticationStyle = "status-error";
            }

            return new DashboardPanel()
            {
                Background = PanelBackground.White,
                Title = "Authentication",
                InnerContent = new DashboardCustomContent(
                        new XmlContentGenerator(
                                xml =>
                                {
                                    var fragment = xml.CreateDocumentFragment();
                                    var element = xml.CreateElement("p");
                                    // The status text is parsed as XML markup, which turns the
                                    // break before the error into a line break, and the text has
                                    // to be well-formed for InnerXml to accept it.
                                    element.InnerXml = $"The integration user is <span class='{authenticationStyle}'>{authenticationStatus}</span>";
                                    fragment.AppendChild(element);

                                    // The button
                                    var authenticationButton = new DashboardDomainCommand()
                                    {
                                        DomainCommandID = authenticationCommand.ID,
                                        Title = buttonText,
                                        Attributes = { ["style"] = "margin-left: 0px;" }
                                    };
                                    // The button is tied to the authentication command only
                                    // through the command's ID.
                                    fragment.AppendChild(authenticationButton.Generate(xml));
                                    return fragment;
                                })
                    )
            };
        }
    }
}
