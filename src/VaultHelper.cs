/*
 * Looks up the current user's email address or full name from the login account. It first tries
 * the event's vault connection and, if that call throws, opens a separate administrative server
 * connection as the logged-on Windows user.
 */
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using System;
using System.Net.Http;
using System.Web;
using MFilesAPI;

namespace DocuSignVaultApp
{
	class VaultHelper
	{
		/// <summary>
		/// Returns null when no login account is found or it has no email; exceptions from the
		/// fallback connection reach the caller.
		/// </summary>
		public static string GetEmailForCurrentUser(EventHandlerEnvironment env)
		{
			string userEmail;
			try
			{
				userEmail = env.Vault.LoginAccountOperations.GetLoginAccount(env.CurrentUserSessionInfo.AccountName)?.EmailAddress;
			}
			catch
			{
				// Could not read the login account through the vault connection.
				// Instead we open an administrative connection to the server to get the email address of the user.
				var serverApplication = new MFilesServerApplicationClass();
				// The fallback works only if the process's Windows account has administrative
				// access to the server, and the connection is closed right after the single
				// lookup.
				serverApplication.ConnectAdministrativeEx(null, MFAuthType.MFAuthTypeLoggedOnWindowsUser, Type.Missing, Type.Missing, Type.Missing, Type.Missing, "ncacn_ip_tcp", "localhost", "2266", false, "");
				try
				{
					userEmail = serverApplication.LoginAccountOperations.GetLoginAccount(env.CurrentUserSessionInfo.AccountName)?.EmailAddress;
				}
				finally
				{
					serverApplication.Disconnect();
				}
			}
			return userEmail;
		}

		/// <summary>
		/// Uses the same two-step lookup as the email method and returns the account's full name or
		/// null.
		/// </summary>
		public static string GetFullNameForCurrentUser(EventHandlerEnvironment env)
		{
			string fullName;
			try
			{
				fullName = env.Vault.LoginAccountOperations.GetLoginAccount(env.CurrentUserSessionInfo.AccountName)?.FullName;
			}
			catch
			{
				// Could not read the login account through the vault connection.
				// Instead we open an administrative connection to the server to get the full name of the user.
				var serverApplication = new MFilesServerApplicationClass();
				serverApplication.ConnectAdministrativeEx(null, MFAuthType.MFAuthTypeLoggedOnWindowsUser, Type.Missing, Type.Missing, Type.Missing, Type.Missing, "ncacn_ip_tcp", "localhost", "2266", false, "");
				try
				{
					fullName = serverApplication.LoginAccountOperations.GetLoginAccount(env.CurrentUserSessionInfo.AccountName)?.FullName;
				}
				finally
				{
					serverApplication.Disconnect();
				}
			}
			return fullName;
		}
	}
}
