/*
 * Plain settings holder for the client, scope, redirect and authorization endpoint values.
 */
namespace DocuSignVaultApp
{
	public class AzureConfiguration
	{
		public string ClientId { get; set; }
		public string Scope { get; set; }
		public string RedirectUri { get; set; }
		public string AuthorizationEndpoint { get; set; }
	}
}
