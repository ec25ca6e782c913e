/*
 * Requests signing-service access tokens for a user through a cloud function. It also turns the
 * service's error text into either a failure category or a short message a user can act on.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;


namespace DocuSignVaultApp
{
    public static class DocuSignAuthorization
    {
        /// <summary>
        /// Captures the quoted value that follows an "errorCode" key in JSON text, allowing
        /// whitespace around the colon. For example, {"errorCode" : "USER_NOT_FOUND"} gives
        /// USER_NOT_FOUND in the code group.
        /// </summary>
        static readonly Regex errorCodePattern = new Regex("\"errorCode\"\\s*:\\s*\"(?<code>[^\"]+)\"", RegexOptions.CultureInvariant);

        public static DocuSignTokens RequestTokens(in VaultApplication vaultApp, in string userId)
        {
            // The demo flag is sent as the string form of the setting, and it is read from the
            // current configuration on every call.
            var parameters = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("userId", userId),
                new KeyValuePair<string, string>("isDemo", vaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Use_Demo_Environment.ToString())
            };
            return MFAzureBridge.CallAzureFunction<DocuSignTokens>(in vaultApp, "GetToken", parameters);
        }

        public enum UserLookupFailure
        {
            Unknown,
            NoUserInAccount,
            IntegrationUserNotAdmin
        }

        public static string GetDocuSignErrorCode(in string errorText)
        {
            if (string.IsNullOrEmpty(errorText))
                return null;

            var match = errorCodePattern.Match(errorText);
            if (!match.Success)
                return null;

            return match.Groups["code"].Value;
        }

        public static UserLookupFailure ClassifyUserLookupError(in string message, in string errorContent)
        {
            // The error body is tried first; the message is checked only when the body yields no
            // code.
            string errorCode = GetDocuSignErrorCode(in errorContent) ?? GetDocuSignErrorCode(in message);
            // Upper-casing makes the match case-insensitive. A null code falls to the default
            // branch and gives Unknown.
            switch (errorCode?.ToUpperInvariant())
            {
                case "USER_NOT_FOUND":
                case "USER_LACKS_MEMBERSHIP":
                    return UserLookupFailure.NoUserInAccount;

                case "USER_NOT_ACCOUNT_ADMIN":
                    return UserLookupFailure.IntegrationUserNotAdmin;

                default:
                    return UserLookupFailure.Unknown;
            }
        }

        public static string UserReadableErrorMessage(in string message)
        {
            var readableMessage = message;
            // The checks are case-sensitive and the first match wins. For example, text containing
            // both consent_required and user_not_found gives the login message. Text matching none
            // of the checks is returned unchanged, and a null message throws.
            if (message.Contains("consent_required"))
            {
                readableMessage = "Authorization by login required.";
            }
            else if (message.Contains("invalid_request") && message.Contains("GetToken"))
            {
                readableMessage = "Syntax error in DocuSign User ID.";
            }
            else if (message.Contains("user_not_found"))
            {
                readableMessage = "Incorrect DocuSign User ID.\r\nCheck the spelling and authenticate again.\r\nNote that demo and production sites use different user id.";
            }
            else if (message.Contains("'userId' parameter missing"))
            {
                readableMessage = "Empty DocuSign User ID.";
            }
            return readableMessage;
        }
    }
}
