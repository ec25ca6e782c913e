using MFiles.VAF.MultiserverMode;

namespace DocuSignVaultApp
{
	internal class AuthenticationBroadcastDirective : BroadcastDirective
	{
		public string AuthenticationData { get; set; }
	}
}
