// Stands in for DocuSign.eSign.Client.DocuSignClient (newer DocuSign.eSign.dll versions), which the served 4.5.2 package lacks.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace DocuSign.eSign.Client
{
	public class DocuSignClient : ApiClient
	{
		public DocuSignClient(string apiBase, WebProxy proxy = null) : base(apiBase, proxy)
		{
			// The base constructor hands out the shared Configuration.Default; each client keeps its own headers.
			Configuration = new Configuration(this);
		}

		// Lets the package's Api classes take the client where they take a Configuration.
		public static implicit operator Configuration(DocuSignClient client)
		{
			return client.Configuration;
		}

		// Asks the API's own host (scheme, host and port of the base URI) for the token owner's user info.
		public new Auth.OAuth.UserInfo GetUserInfo(string accessToken)
		{
			var host = new Uri(RestClient.BaseUrl.GetLeftPart(UriPartial.Authority));
			using (var http = new HttpClient(new HttpClientHandler { Proxy = RestClient.Proxy, UseProxy = RestClient.Proxy != null }))
			using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(host, "/oauth/userinfo")))
			{
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
				var response = http.SendAsync(request).Result;
				var body = response.Content.ReadAsStringAsync().Result;
				if (!response.IsSuccessStatusCode)
					throw new ApiException((int)response.StatusCode, "Error while requesting server, received a non successful HTTP code " + (int)response.StatusCode + " with response Body: " + body, body);
				return JsonConvert.DeserializeObject<Auth.OAuth.UserInfo>(body);
			}
		}
	}
}
