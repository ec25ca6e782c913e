/*
 * Posts form-encoded parameters to one named cloud function under the configured base URL, adding
 * the vault's name and GUID, and turns a successful JSON response into T. A failed call throws
 * instead, carrying the response body when there is one.
 */
using MFiles.VAF.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace DocuSignVaultApp
{
	public class MFAzureBridge
	{
		public static T CallAzureFunction<T>(in VaultApplication vaultApp, in string functionName, in List<KeyValuePair<string, string>> parameters) where T : new()
        {
			using HttpClient httpClient = new HttpClient();
			Uri uri = new Uri(vaultApp.CurrentConfiguration().AdvancedConf.Azure_Function_Url + functionName);
			// The vault entries are added to the caller's list itself, not to a copy.
			parameters.Add(new KeyValuePair<string, string>("vaultName", vaultApp.PermanentVault.Name));
			parameters.Add(new KeyValuePair<string, string>("vaultGuid", vaultApp.PermanentVault.GetGUID()));

			using var request = new HttpRequestMessage(HttpMethod.Post, uri)
			{
				Content = new FormUrlEncodedContent(parameters)
			};
			// Result blocks the calling thread until the response arrives.
			using var response = httpClient.SendAsync(request).Result;
			var responseBody = response.Content.ReadAsStringAsync().Result;
			if (response.IsSuccessStatusCode)
				return JsonConvert.DeserializeObject<T>(responseBody);
			else
			{
				// An empty body leaves only the status code to report; otherwise the body text
				// goes into the message.
				if(string.IsNullOrEmpty(responseBody))
					throw new HttpException($"{functionName} failed: {response.StatusCode}");
				else
					throw new InformationalException($"{functionName} failed: {responseBody}");
			}
		}
    }
}
