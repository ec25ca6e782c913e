/*
 * Declares a broadcast directive that carries authentication data as a single string.
 */
using MFiles.VAF.MultiserverMode;

namespace DocuSignVaultApp
{
	internal class AuthenticationBroadcastDirective : BroadcastDirective
	{
		public string AuthenticationData { get; set; }
	}
}
