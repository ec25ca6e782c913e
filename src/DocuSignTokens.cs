/*
 * Holds an access token and account details; IsExpired treats a token as expired 120 seconds
 * early, so a token with 90 seconds left already counts as expired.
 */
using System;

namespace DocuSignVaultApp
{
    public class DocuSignTokens
    {
		public string AccessToken { get; set; }
		public int ExpiresIn { get; set; }
		public string TokenType { get; set; }
		public DateTime ExpirationTime { get; set; }
		public string UserId { get; set; }
		public string AccountBaseUri { get; set; }

		public bool IsExpired()
        {
			return DateTime.UtcNow.AddSeconds(120) >= this.ExpirationTime;
        }
    }
}
