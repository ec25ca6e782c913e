using MFiles.VAF.Common;
using System.Collections.Generic;

namespace DocuSignVaultApp
{
	public static class DocuSignAuthorization
	{
		public static void RefreshTokens(ref DocuSignTokens token, in VaultApplication vaultApp, in string userId)
		{
			if (token == null || token.IsExpired() || token.UserId != userId)
			{
				var parameters = new List<KeyValuePair<string, string>>
				{
					new KeyValuePair<string, string>("userId", userId),
					new KeyValuePair<string, string>("isDemo", vaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Use_Demo_Environment.ToString())
				};
                token = MFAzureBridge.CallAzureFunction<DocuSignTokens>(vaultApp, "GetToken", parameters);
			}
		}

		/// <summary>
		/// Returns more informative error message if possible.
		/// </summary>
		/// <param name="message">The original error message from DocuSign.</param>
		/// <returns></returns>
		public static string UserReadableErrorMessage(in string message)
		{
			var errorMessage = message;
			if (message.Contains("consent_required"))
				errorMessage = "Authorization by login required.";
			else if (message.Contains("invalid_request") && message.Contains("GetToken"))
				errorMessage = "Syntax error in DocuSign User ID.";
			else if (message.Contains("user_not_found"))
				errorMessage = "Incorrect DocuSign User ID.\r\nCheck the spelling and authenticate again.\r\nNote that demo and production sites use different user id.";
			else if (message.Contains("'userId' parameter missing"))
				errorMessage = "Empty DocuSign User ID.";

			return errorMessage;
		}
	}
}
