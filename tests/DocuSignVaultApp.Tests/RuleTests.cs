/*
 * Tests static rules of DocuSignAuthorization and VaultApplication with no vault or server. The
 * rules covered are reading DocuSign error codes, classifying user lookup failures, mapping error
 * texts to readable messages, upgrading a stored configuration, and matching signature types to
 * account providers.
 */
using System.Collections.Generic;
using System.Linq;
using AccountSignatureProvider = DocuSign.eSign.Model.AccountSignatureProvider;
using DocuSignVaultApp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Failure = DocuSignVaultApp.DocuSignAuthorization.UserLookupFailure;

public class RuleTests
{
	/// <summary>
	/// Reaches IsSupportedSignatureType through a subclass, wrapping one provider name in a
	/// one-item provider list.
	/// </summary>
	class App : VaultApplication
	{
		public static bool Supported(SignatureType type, string provider) =>
			IsSupportedSignatureType(new List<AccountSignatureProvider> { new AccountSignatureProvider { SignatureProviderName = provider } }, type);
	}

	/// <summary>
	/// The code is taken only from the errorCode field. The same text as a message yields null, and
	/// so does null input.
	/// </summary>
	[Theory]
	[InlineData("{\"errorCode\" : \"USER_NOT_FOUND\", \"message\": \"x\"}", "USER_NOT_FOUND")]
	[InlineData("{\"message\": \"USER_NOT_FOUND\"}", null)]
	[InlineData(null, null)]
	public void GetDocuSignErrorCode_takes_the_quoted_errorCode_value(string text, string code)
	{
		Assert.Equal(code, DocuSignAuthorization.GetDocuSignErrorCode(text));
	}

	/// <summary>
	/// Row 2 shows the message decides when the body carries no code. Row 3 shows the body code
	/// matches ignoring case. Row 4 shows a body code outranks a message code.
	/// </summary>
	[Theory]
	[InlineData("{\"errorCode\":\"USER_NOT_ACCOUNT_ADMIN\"}", "{\"errorCode\":\"USER_NOT_FOUND\"}", Failure.NoUserInAccount)]
	[InlineData("{\"errorCode\":\"USER_LACKS_MEMBERSHIP\"}", "Bad Request", Failure.NoUserInAccount)]
	[InlineData(null, "{\"errorCode\":\"user_not_account_admin\"}", Failure.IntegrationUserNotAdmin)]
	[InlineData("{\"errorCode\":\"USER_NOT_FOUND\"}", "{\"errorCode\":\"INVALID_REQUEST\"}", Failure.Unknown)]
	[InlineData("timeout", null, Failure.Unknown)]
	public void ClassifyUserLookupError_reads_the_body_before_the_message(string message, string body, Failure expected)
	{
		Assert.Equal(expected, DocuSignAuthorization.ClassifyUserLookupError(message, body));
	}

	/// <summary>
	/// Row 1 matches both texts and gets the consent message, so that check comes first. Bare
	/// invalid_request and uppercase CONSENT_REQUIRED match nothing and come back unchanged.
	/// </summary>
	[Theory]
	[InlineData("user_not_found; consent_required", "Authorization by login required.")]
	[InlineData("invalid_request from GetToken", "Syntax error in DocuSign User ID.")]
	[InlineData("GetToken: user_not_found", "Incorrect DocuSign User ID.\r\nCheck the spelling and authenticate again.\r\nNote that demo and production sites use different user id.")]
	[InlineData("'userId' parameter missing", "Empty DocuSign User ID.")]
	[InlineData("invalid_request", "invalid_request")]
	[InlineData("CONSENT_REQUIRED", "CONSENT_REQUIRED")]
	public void UserReadableErrorMessage_gives_the_first_matching_text_or_the_message(string message, string expected)
	{
		Assert.Equal(expected, DocuSignAuthorization.UserReadableErrorMessage(message));
	}

	[Fact]
	public void UpgradeConfigurations_drops_the_old_credentials_only()
	{
		// Only top-level Username and Password are dropped. The nested DocuSign_Username and the
		// order of the remaining keys are kept.
		var json = "{\"DocuSign_Username\":\"u\",\"DocuSign_UserId\":\"id\",\"DocuSign_Password\":\"p\",\"AdvancedConf\":{\"DocuSign_Username\":\"n\"}}";
		var upgraded = JObject.Parse(VaultApplication.UpgradeConfigurations(json));
		Assert.Equal(new[] { "DocuSign_UserId", "AdvancedConf" }, upgraded.Properties().Select(p => p.Name));
		Assert.Equal("id", (string)upgraded["DocuSign_UserId"]);
		Assert.Equal("n", (string)upgraded["AdvancedConf"]["DocuSign_Username"]);
	}

	[Fact]
	public void UpgradeConfigurations_throws_on_invalid_json()
	{
		// Truncated JSON surfaces as a JsonException or one of its subtypes.
		Assert.ThrowsAny<JsonException>(() => VaultApplication.UpgradeConfigurations("{\"DocuSign_Username\":"));
	}

	/// <summary>
	/// Provider names appear in mixed case. An undefined type value, 99, is never supported.
	/// </summary>
	[Theory]
	[InlineData(SignatureType.DocuSignDefault, "none", true)]
	[InlineData(SignatureType.DSEmail, "ds_email", true)]
	[InlineData(SignatureType.DSElectronic, "universalsignaturepen_imageonly", true)]
	[InlineData(SignatureType.DSElectronic, "ds_email", false)]
	[InlineData(SignatureType.EUAdvanced, "UniversalSignaturePen_OpenTrust_Hash_TSP", true)]
	[InlineData(SignatureType.EUAdvancedOneTimePassword, "UniversalSignaturePen_OpenTrust_Hash_TSP", true)]
	[InlineData(SignatureType.IDnow, "DocuSign_EU_Qualified_IDnow_TSP", true)]
	[InlineData(SignatureType.IDnow, "UniversalSignaturePen_OpenTrust_Hash_TSP", false)]
	[InlineData(SignatureType.SignerHeldEUQualified, "UniversalSignaturePen_Signer_Held_EU_Qualified", true)]
	[InlineData((SignatureType)99, "", false)]
	public void IsSupportedSignatureType_looks_for_the_type_provider_ignoring_case(SignatureType type, string provider, bool supported)
	{
		Assert.Equal(supported, App.Supported(type, provider));
	}
}
