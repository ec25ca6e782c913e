/*
 * Posts form-encoded parameters to a named function under the Azure function base URL from the
 * configuration, then deserializes the JSON reply into the requested type. HttpException carries
 * failures whose reply has no body.
 */
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace DocuSignVaultApp
{
    class HttpException : Exception
    {
        public HttpException(string message)
            : base(message)
        {
        }

        public HttpException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class MFAzureBridge
    {
        /// <summary>
        /// The URL is the configured base URL with functionName appended unchanged, so the base
        /// must end exactly where the function name begins. The vault name and GUID are added to
        /// the caller's own list before sending, and the call blocks until the async send and read
        /// complete.
        /// </summary>
        public static T CallAzureFunction<T>(in VaultApplication vaultApp, in string functionName, in List<KeyValuePair<string, string>> parameters) where T : new()
        {
            using var httpClient = new HttpClient();
            var apiUrl = new Uri(vaultApp.CurrentConfiguration().AdvancedConf.Azure_Function_Url + functionName);
            parameters.Add(new KeyValuePair<string, string>("vaultName", vaultApp.PermanentVault.Name));
            parameters.Add(new KeyValuePair<string, string>("vaultGuid", vaultApp.PermanentVault.GetGUID()));
            using var request = new HttpRequestMessage(HttpMethod.Post, apiUrl)
            {
                Content = new FormUrlEncodedContent(parameters)
            };
            using var response = httpClient.SendAsync(request).Result;
            var responseString = response.Content.ReadAsStringAsync().Result;
            // A failure with an empty body throws HttpException with the status code. A failure
            // with a body throws InformationalException, and the reply text becomes the message.
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<T>(responseString);
            }
            else
            {
                if (string.IsNullOrEmpty(responseString))
                {
                    throw new HttpException($"{functionName} failed: {response.StatusCode}");
                }
                else
                {
                    throw new MFiles.VAF.Configuration.InformationalException($"{functionName} failed: {responseString}");
                }
            }
        }
    }
}
