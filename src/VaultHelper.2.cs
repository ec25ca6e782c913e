/*
 * Looks up the current user's email address or full name from the login account. Each method first
 * asks the vault. On any exception it opens an administrative connection to the local server as
 * the logged-on Windows user, repeats the lookup there and then disconnects. The null-conditional
 * access yields null if the lookup returns no account.
 */
using DocuSignVaultApp;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Common.Logging;
using MFiles.VAF.Core;

namespace DocuSignVaultApp
{
	class VaultHelper
	{
		public static string GetEmailForCurrentUser(MFiles.VAF.Common.EventHandlerEnvironment env)
		{
			try
			{
				return env.Vault.LoginAccountOperations.GetLoginAccount(env.CurrentUserSessionInfo.AccountName)?.EmailAddress;
			}
			// In multiserver environment LoginAccountOperations is only allowed for server administrator
			catch
			{
				// Any failure of this fallback connection or lookup is not caught here and reaches
				// the caller.
				MFilesAPI.MFilesServerApplication serverApp = new MFilesAPI.MFilesServerApplicationClass();
				serverApp.ConnectAdministrativeEx(null, MFilesAPI.MFAuthType.MFAuthTypeLoggedOnWindowsUser, Type.Missing, Type.Missing, Type.Missing, Type.Missing, "ncacn_ip_tcp", "localhost", "2266", false, "");
				string email;
				try
				{
					email = serverApp.LoginAccountOperations.GetLoginAccount(env.CurrentUserSessionInfo.AccountName)?.EmailAddress;
				}
				finally
				{
					// Disconnecting in finally closes the server connection even when the lookup
					// throws.
					serverApp.Disconnect();
				}
				return email;
			}
		}


		public static string GetFullNameForCurrentUser(MFiles.VAF.Common.EventHandlerEnvironment env)
		{
			try
			{
				return env.Vault.LoginAccountOperations.GetLoginAccount(env.CurrentUserSessionInfo.AccountName)?.FullName;
			}
			// In multiserver environment LoginAccountOperations is only allowed for server administrator
			catch
			{
				MFilesAPI.MFilesServerApplication serverApp = new MFilesAPI.MFilesServerApplicationClass();
				serverApp.ConnectAdministrativeEx(null, MFilesAPI.MFAuthType.MFAuthTypeLoggedOnWindowsUser, Type.Missing, Type.Missing, Type.Missing, Type.Missing, "ncacn_ip_tcp", "localhost", "2266", false, "");
				string fullName;
				try
				{
					fullName = serverApp.LoginAccountOperations.GetLoginAccount(env.CurrentUserSessionInfo.AccountName)?.FullName;
				}
				finally
				{
					serverApp.Disconnect();
				}
				return fullName;
			}
		}
	}
}
