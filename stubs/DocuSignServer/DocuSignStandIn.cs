// Stands in for the DocuSign service: the eSignature REST API v2.1 paths that DocuSign.eSign.dll calls for the vault
// application, /oauth/userinfo, the cloud functions GetToken and GetAzureConfiguration, and the people's parts
// (the sender view, a signer's sign or decline). Envelopes live in memory; the account comes from account.json.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using DocuSign.eSign.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace DocuSignServer
{
	public class StandInUser
	{
		public string UserId, Name, Email;
		public bool CanSend, Admin, Consent;
	}

	public class StandInAccount
	{
		public string AccountId, AccountName;
		public bool Demo;
		public int RateLimit = 1000, TokenLifetimeSeconds = 3600;
		public Dictionary<string, string> Azure = new Dictionary<string, string>();
		public List<StandInUser> Users = new List<StandInUser>();
		public List<AccountSignatureProvider> SignatureProviders = new List<AccountSignatureProvider>();
		public List<AccountIdentityVerificationWorkflow> IdentityVerification = new List<AccountIdentityVerificationWorkflow>();
	}

	// A refused request: the HTTP status and the body the service answers with.
	public class Refusal : Exception
	{
		public int Status { get; }
		public object Body { get; }
		public Refusal(int status, object body) : base(body as string ?? JsonConvert.SerializeObject(body))
		{
			Status = status;
			Body = body;
		}
	}

	public class DocuSignStandIn : IDisposable
	{
		class Stored
		{
			public Envelope Envelope;
			public List<Document> Documents;
			public List<string> History = new List<string>();
		}

		static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
		readonly object gate = new object();
		/// <summary>
		/// Envelopes live only in this dictionary, so they are gone when the process ends; the real
		/// service keeps them.
		/// </summary>
		readonly Dictionary<string, Stored> envelopes = new Dictionary<string, Stored>();
		readonly Dictionary<string, (string UserId, DateTime Expires)> tokens = new Dictionary<string, (string, DateTime)>();
		DateTime rateWindow;
		int rateUsed;
		HttpListener listener;

		public StandInAccount Account { get; }
		public string BaseUrl { get; private set; }
		// The value for the Azure_Function_Url setting: a function name is appended to it.
		public string FunctionUrl => BaseUrl + "/api/";
		// The AccountBaseUri that GetToken hands out.
		public string ApiBaseUri => BaseUrl + "/restapi";
		public Action<string> Trace;

		public DocuSignStandIn(string dataFile = null)
		{
			Account = JsonConvert.DeserializeObject<StandInAccount>(File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "account.json")));
		}

		// Listens on 127.0.0.1 only; port 0 takes a free port. Returns the port.
		public int Start(int port = 0)
		{
			if (port == 0)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			BaseUrl = "http://127.0.0.1:" + port;
			listener = new HttpListener();
			listener.Prefixes.Add(BaseUrl + "/");
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
			return port;
		}

		public void Stop()
		{
			listener?.Close();
		}

		public void Dispose()
		{
			Stop();
		}

		public List<Envelope> Envelopes
		{
			get { lock (gate) return envelopes.Values.Select(s => s.Envelope).ToList(); }
		}

		void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch (Exception) { return; }
				ThreadPool.QueueUserWorkItem(_ => Handle(context));
			}
		}

		void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			var path = request.Url.AbsolutePath.TrimEnd('/');
			int status = 200;
			object body;
			try
			{
				var text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
				var form = HttpUtility.ParseQueryString(text);
				form.Add(request.QueryString);
				lock (gate)
				{
					if (path.StartsWith("/api/") && request.HttpMethod == "POST")
						body = Function(path.Substring(5), form);
					else if (path == "/oauth/userinfo")
						body = UserInfo(Caller(request));
					else if (path.StartsWith("/restapi/v2.1/accounts/"))
						body = Api(request, response, path.Substring(23).Split('/'), text);
					else if (path == "/people/sender")
						body = SenderPage(form, request.HttpMethod == "POST");
					else if (path == "/people/sign" || path == "/people/decline")
						body = Act(form["envelopeId"], form["email"], path == "/people/sign" ? null : form["reason"] ?? "");
					else if (path == "/people/inbox")
						body = Inbox(form["email"]);
					else
						throw new Refusal(404, "Not found: " + path);
				}
			}
			catch (Refusal refusal)
			{
				status = refusal.Status;
				body = refusal.Body;
			}
			catch (Exception ex)
			{
				status = 400;
				body = Error("INVALID_REQUEST_BODY", ex.Message).Body;
			}
			var bytes = body as byte[] ?? Encoding.UTF8.GetBytes(body as string ?? JsonConvert.SerializeObject(body, jsonSettings));
			response.StatusCode = status;
			response.ContentType = body is byte[] ? "application/pdf" : body is string s ? (s.StartsWith("<") ? "text/html; charset=utf-8" : "text/plain; charset=utf-8") : "application/json; charset=utf-8";
			response.ContentLength64 = bytes.Length;
			response.OutputStream.Write(bytes, 0, bytes.Length);
			response.Close();
			Trace?.Invoke(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + status);
		}

		static Refusal Error(string code, string message, int status = 400)
		{
			return new Refusal(status, new ErrorDetails { ErrorCode = code, Message = message });
		}

		static string Now()
		{
			return DateTime.UtcNow.ToString("o");
		}

		// The cloud functions, posted form-encoded under FunctionUrl.
		object Function(string name, NameValueCollection form)
		{
			if (name == "GetAzureConfiguration")
				return Account.Azure.ToDictionary(p => p.Key, p => p.Value.Replace("{base}", BaseUrl));
			if (name != "GetToken")
				throw new Refusal(404, "No function " + name);
			var userId = form["userId"];
			if (string.IsNullOrEmpty(userId))
				throw new Refusal(400, "'userId' parameter missing");
			if (!Guid.TryParse(userId, out _))
				throw new Refusal(400, "{\"error\":\"invalid_request\"}");
			var user = Account.Users.Find(u => string.Equals(u.UserId, userId, StringComparison.OrdinalIgnoreCase));
			// Demo and production sites have users of their own.
			if (user == null || (bool.TryParse(form["isDemo"], out var demo) && demo != Account.Demo))
				throw new Refusal(400, "{\"error\":\"user_not_found\"}");
			if (!user.Consent)
				throw new Refusal(400, "{\"error\":\"consent_required\"}");
			var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
			var expires = DateTime.UtcNow.AddSeconds(Account.TokenLifetimeSeconds);
			tokens[token] = (user.UserId, expires);
			return new { AccessToken = token, TokenType = "Bearer", ExpiresIn = Account.TokenLifetimeSeconds, ExpirationTime = expires, UserId = user.UserId, AccountBaseUri = ApiBaseUri };
		}

		StandInUser Caller(HttpListenerRequest request)
		{
			var header = request.Headers["Authorization"] ?? "";
			if (header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring(7), out var token) && token.Expires > DateTime.UtcNow)
				return Account.Users.Find(u => u.UserId == token.UserId);
			throw Error("AUTHORIZATION_INVALID_TOKEN", "The access token provided is expired, revoked or malformed.", 401);
		}

		object UserInfo(StandInUser user)
		{
			return new
			{
				sub = user.UserId, name = user.Name, email = user.Email,
				accounts = new[] { new { account_id = Account.AccountId, is_default = "true", account_name = Account.AccountName, base_uri = BaseUrl } }
			};
		}

		object Api(HttpListenerRequest request, HttpListenerResponse response, string[] parts, string text)
		{
			var now = DateTime.UtcNow;
			var window = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
			if (window != rateWindow)
			{
				rateWindow = window;
				rateUsed = 0;
			}
			rateUsed++;
			response.Headers["X-RateLimit-Limit"] = Account.RateLimit.ToString();
			response.Headers["X-RateLimit-Remaining"] = Math.Max(0, Account.RateLimit - rateUsed).ToString();
			response.Headers["X-RateLimit-Reset"] = new DateTimeOffset(window.AddHours(1)).ToUnixTimeSeconds().ToString();
			if (rateUsed > Account.RateLimit)
				throw Error("HOURLY_APIINVOCATION_LIMIT_EXCEEDED", "The maximum number of hourly API invocations has been exceeded. The hourly limit is " + Account.RateLimit + ".", 429);
			var user = Caller(request);
			if (parts[0] != Account.AccountId)
				throw Error("USER_LACKS_MEMBERSHIP", "The UserID does not have a valid membership in this Account.");
			var segments = parts.Skip(1).ToArray();
			var route = request.HttpMethod + " " + string.Join("/", segments.Select((s, i) => i == 1 || (i == 3 && segments[2] == "documents") ? "{}" : s));
			var query = request.QueryString;
			switch (route)
			{
				case "POST envelopes":
					return Create(user, JsonConvert.DeserializeObject<EnvelopeDefinition>(text));
				case "GET envelopes":
					return ListStatusChanges(query);
				case "GET envelopes/{}":
					return View(Find(segments[1]), (query["include"] ?? "").Contains("recipients"));
				case "PUT envelopes/{}":
					return Update(Find(segments[1]), JsonConvert.DeserializeObject<Envelope>(text));
				case "GET envelopes/{}/recipients":
					return Find(segments[1]).Envelope.Recipients;
				case "GET envelopes/{}/documents":
					return ListDocuments(Find(segments[1]));
				case "GET envelopes/{}/documents/{}":
					return GetDocument(Find(segments[1]), segments[3]);
				case "POST envelopes/{}/views/sender":
					var draft = Find(segments[1]);
					if (draft.Envelope.Status != "created")
						throw Error("ENVELOPE_INVALID_STATUS", "Invalid envelope status for this operation: " + draft.Envelope.Status + ".");
					return new ViewUrl { Url = BaseUrl + "/people/sender?envelopeId=" + segments[1] + "&send=1" };
				case "GET signatureProviders":
					return new AccountSignatureProviders { SignatureProviders = Account.SignatureProviders };
				case "GET identity_verification":
					return new AccountIdentityVerificationResponse { IdentityVerification = Account.IdentityVerification };
				case "GET users":
					return Users(user, query);
			}
			throw Error("INVALID_REQUEST_PARAMETER", "The URL " + request.HttpMethod + " " + request.Url.AbsolutePath + " is not supported.", 404);
		}

		Stored Find(string envelopeId)
		{
			if (envelopeId != null && envelopes.TryGetValue(envelopeId, out var stored))
				return stored;
			throw Error("ENVELOPE_DOES_NOT_EXIST", "The envelope specified either does not exist or you have no rights to it.", 404);
		}

		static JObject View(Stored stored, bool withRecipients)
		{
			var view = JObject.FromObject(stored.Envelope, JsonSerializer.Create(jsonSettings));
			if (!withRecipients)
				view.Remove("recipients");
			return view;
		}

		static void Log(Stored stored, string line)
		{
			stored.History.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC  " + line);
		}

		static IEnumerable<(string Anchor, string Ignore)> Anchors(Signer signer)
		{
			var tabs = signer.Tabs ?? new Tabs();
			return (tabs.SignHereTabs ?? new List<SignHere>()).Select(t => (t.AnchorString, t.AnchorIgnoreIfNotPresent))
				.Concat((tabs.InitialHereTabs ?? new List<InitialHere>()).Select(t => (t.AnchorString, t.AnchorIgnoreIfNotPresent)))
				.Concat((tabs.DateSignedTabs ?? new List<DateSigned>()).Select(t => (t.AnchorString, t.AnchorIgnoreIfNotPresent)));
		}

		static string PdfText(Document document)
		{
			try
			{
				using (var pdf = PdfDocument.Open(Convert.FromBase64String(document.DocumentBase64)))
					return Regex.Replace(string.Concat(pdf.GetPages().Select(page => page.Text)), @"\s", "");
			}
			catch (Exception)
			{
				throw Error("PDF_VALIDATION_FAILED", "The document " + document.Name + " (" + document.DocumentId + ") is not a valid PDF.");
			}
		}

		EnvelopeSummary Create(StandInUser sender, EnvelopeDefinition definition)
		{
			var documents = definition.Documents ?? new List<Document>();
			if (documents.Any(d => string.IsNullOrEmpty(d.DocumentId) || string.IsNullOrEmpty(d.DocumentBase64)) || documents.Select(d => d.DocumentId).Distinct().Count() != documents.Count)
				throw Error("INVALID_REQUEST_PARAMETER", "Each document needs a unique documentId and its documentBase64.");
			var texts = documents.ToDictionary(d => d.DocumentId, PdfText);
			var recipients = definition.Recipients ?? new Recipients();
			recipients.Signers = recipients.Signers ?? new List<Signer>();
			recipients.CarbonCopies = recipients.CarbonCopies ?? new List<CarbonCopy>();
			foreach (var signer in recipients.Signers)
				foreach (var tab in Anchors(signer).Where(t => !string.IsNullOrEmpty(t.Anchor) && t.Ignore != "true"))
					if (!texts.Any(t => signer.ExcludedDocuments?.Contains(t.Key) != true && t.Value.Contains(Regex.Replace(tab.Anchor, @"\s", ""))))
						throw Error("ANCHOR_TAB_STRING_NOT_FOUND", "The specified Anchor Tab string was not found in the document. Anchor Tab String [" + tab.Anchor + "] not found.");
			var now = Now();
			var envelope = new Envelope
			{
				EnvelopeId = Guid.NewGuid().ToString(), Status = "created", EmailSubject = definition.EmailSubject, EmailBlurb = definition.EmailBlurb,
				CreatedDateTime = now, StatusChangedDateTime = now, LastModifiedDateTime = now, PurgeState = "unpurged", Notification = definition.Notification,
				Recipients = recipients, Sender = new UserInfo { UserId = sender.UserId, UserName = sender.Name, Email = sender.Email }
			};
			envelope.EnvelopeUri = "/envelopes/" + envelope.EnvelopeId;
			foreach (var signer in recipients.Signers)
				signer.Status = "created";
			foreach (var copy in recipients.CarbonCopies)
				copy.Status = "created";
			var stored = new Stored { Envelope = envelope, Documents = documents };
			envelopes.Add(envelope.EnvelopeId, stored);
			Log(stored, "Envelope created by " + sender.Name + " (" + sender.Email + ") with " + documents.Count + " document(s): " + string.Join(", ", documents.Select(d => d.Name)));
			if (definition.Status == "sent")
			{
				try { Dispatch(stored); }
				catch (Refusal) { envelopes.Remove(envelope.EnvelopeId); throw; }
			}
			return new EnvelopeSummary { EnvelopeId = envelope.EnvelopeId, Status = envelope.Status, StatusDateTime = envelope.StatusChangedDateTime, Uri = envelope.EnvelopeUri };
		}

		void Dispatch(Stored stored)
		{
			var envelope = stored.Envelope;
			if (envelope.Recipients.Signers.Count == 0 || stored.Documents.Count == 0 || string.IsNullOrEmpty(envelope.EmailSubject))
				throw Error("ENVELOPE_IS_INCOMPLETE", "The Envelope is not Complete. A Complete Envelope Requires Documents, Recipients, Tabs, and a Subject Line.");
			var now = Now();
			envelope.Status = "sent";
			envelope.SentDateTime = envelope.StatusChangedDateTime = envelope.LastModifiedDateTime = now;
			var expirations = envelope.Notification?.Expirations;
			// The expiry date is only recorded and nothing ever expires an envelope here, unlike
			// the real service, which voids it when the date passes. When the notification says to
			// use account defaults, no expiry is set at all.
			if (envelope.Notification?.UseAccountDefaults?.ToLower() != "true" && expirations?.ExpireEnabled?.ToLower() == "true" && int.TryParse(expirations.ExpireAfter, out var days) && days > 0)
			{
				envelope.ExpireEnabled = "true";
				envelope.ExpireAfter = days.ToString();
				envelope.ExpireDateTime = DateTime.UtcNow.AddDays(days).ToString("o");
			}
			// Every signer is marked sent at once, whatever the routing order. The real service
			// holds later routing orders until the earlier ones finish. Here the order is enforced
			// only when a signer acts in Act.
			foreach (var signer in envelope.Recipients.Signers)
			{
				signer.Status = "sent";
				signer.SentDateTime = now;
			}
			foreach (var copy in envelope.Recipients.CarbonCopies)
			{
				copy.Status = "sent";
				copy.SentDateTime = now;
			}
			Log(stored, "Envelope sent to " + string.Join(", ", envelope.Recipients.Signers.Select(s => s.Name + " (" + s.Email + ")"))
				+ (envelope.Recipients.CarbonCopies.Count > 0 ? "; copies to " + string.Join(", ", envelope.Recipients.CarbonCopies.Select(c => c.Email)) : ""));
		}

		EnvelopeUpdateSummary Update(Stored stored, Envelope change)
		{
			var envelope = stored.Envelope;
			// Only voiding changes anything. Any other change, such as status "sent" on a draft,
			// still returns a summary but leaves the envelope untouched. The real service would
			// send the draft. Here a draft is sent only through Send or the sender page.
			if (change?.Status == "voided")
			{
				if (envelope.Status != "sent" && envelope.Status != "delivered")
					throw Error("ENVELOPE_CANNOT_VOID_INVALID_STATE", "Only envelopes in the 'Sent' or 'Delivered' states may be voided. This envelope is " + envelope.Status + ".");
				if (string.IsNullOrWhiteSpace(change.VoidedReason))
					throw Error("INVALID_REQUEST_PARAMETER", "A voided envelope needs a voidedReason.");
				envelope.Status = "voided";
				envelope.VoidedReason = change.VoidedReason;
				envelope.VoidedDateTime = envelope.StatusChangedDateTime = envelope.LastModifiedDateTime = Now();
				Log(stored, "Envelope voided: " + change.VoidedReason);
			}
			return new EnvelopeUpdateSummary { EnvelopeId = envelope.EnvelopeId };
		}

		object ListStatusChanges(NameValueCollection query)
		{
			// Without envelope_ids this refuses the request. The real service also accepts
			// from_date alone. Other filters are ignored, and every match comes back in one page.
			var ids = (query["envelope_ids"] ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(id => id.Trim()).ToList();
			if (ids.Count == 0)
				throw Error("INVALID_REQUEST_PARAMETER", "The request contained at least one invalid parameter. 'envelope_ids' must be specified.");
			var withRecipients = (query["include"] ?? "").Split(',').Contains("recipients");
			var found = ids.Where(envelopes.ContainsKey).Distinct().Select(id => View(envelopes[id], withRecipients)).ToList();
			return new { envelopes = found, resultSetSize = found.Count.ToString(), totalSetSize = found.Count.ToString(), startPosition = "0", endPosition = (found.Count - 1).ToString() };
		}

		EnvelopeDocumentsResult ListDocuments(Stored stored)
		{
			var uri = stored.Envelope.EnvelopeUri + "/documents/";
			var documents = stored.Documents.Select((d, i) => new EnvelopeDocument { DocumentId = d.DocumentId, Name = d.Name, Type = "content", Order = (i + 1).ToString(), Uri = uri + d.DocumentId }).ToList();
			documents.Add(new EnvelopeDocument { DocumentId = "certificate", Name = "Summary", Type = "summary", Order = "999", Uri = uri + "certificate" });
			return new EnvelopeDocumentsResult { EnvelopeId = stored.Envelope.EnvelopeId, EnvelopeDocuments = documents };
		}

		byte[] GetDocument(Stored stored, string documentId)
		{
			// Only "certificate" is handled specially. Other special ids the real service offers,
			// such as "combined" or "archive", get a 404 here. Documents come back exactly as
			// uploaded, with no signatures applied after signing.
			if (documentId == "certificate")
				return Summary(stored);
			var document = stored.Documents.Find(d => d.DocumentId == documentId);
			if (document == null)
				throw Error("DOCUMENT_DOES_NOT_EXIST", "The document specified was not found.", 404);
			return Convert.FromBase64String(document.DocumentBase64);
		}

		// The summary (certificate of completion): the envelope, its recipients and its history as a PDF.
		static byte[] Summary(Stored stored)
		{
			var envelope = stored.Envelope;
			var lines = new List<string> { "Certificate of Completion", "", "Envelope ID: " + envelope.EnvelopeId, "Subject: " + envelope.EmailSubject, "Status: " + envelope.Status,
				"Sender: " + envelope.Sender.UserName + " (" + envelope.Sender.Email + ")", "", "Recipients:" };
			lines.AddRange(envelope.Recipients.Signers.Select(s => "  Signer " + s.Name + " (" + s.Email + "): " + s.Status
				+ (s.SignedDateTime != null ? ", signed " + s.SignedDateTime : "") + (s.DeclinedDateTime != null ? ", declined " + s.DeclinedDateTime + ": " + s.DeclinedReason : "")));
			lines.AddRange(envelope.Recipients.CarbonCopies.Select(c => "  Copy to " + c.Name + " (" + c.Email + "): " + c.Status));
			lines.Add("");
			lines.Add("History:");
			lines.AddRange(stored.History.Select(h => "  " + h));
			var builder = new PdfDocumentBuilder();
			var font = builder.AddStandard14Font(Standard14Font.Helvetica);
			PdfPageBuilder page = null;
			double y = 0;
			foreach (var line in lines)
			{
				if (y < 50)
				{
					page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
					y = 790;
				}
				page.AddText(new string(line.Select(c => c >= 32 && c < 127 ? c : '?').ToArray()), line == lines[0] ? 16 : 10, new PdfPoint(50, y), font);
				y -= line == lines[0] ? 24 : 14;
			}
			return builder.Build();
		}

		object Users(StandInUser caller, NameValueCollection query)
		{
			if (!caller.Admin)
				throw Error("USER_NOT_ACCOUNT_ADMIN", "User is not an account administrator.");
			var email = query["email"];
			var status = query["status"];
			var additional = query["additional_info"] == "true";
			// Every user is reported as Active, and a status filter only keeps or drops the whole
			// list depending on whether it contains "active".
			var users = Account.Users.Where(u => (email == null || string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)) && (status == null || status.ToLower().Contains("active")))
				.Select(u => new UserInformation
				{
					UserId = u.UserId, UserName = u.Name, Email = u.Email, UserStatus = "Active", IsAdmin = u.Admin ? "True" : "False",
					UserSettings = additional ? new UserSettingsInformation { CanSendEnvelope = u.CanSend ? "true" : "false" } : null
				}).ToList();
			return new UserInformationList { Users = users, ResultSetSize = users.Count.ToString(), TotalSetSize = users.Count.ToString(), StartPosition = "0", EndPosition = (users.Count - 1).ToString() };
		}

		// The people's parts. Each returns the envelope's status afterwards, or throws a Refusal.
		public string AddSigner(string envelopeId, string name, string email)
		{
			lock (gate)
			{
				var stored = Find(envelopeId);
				var recipients = stored.Envelope.Recipients;
				if (stored.Envelope.Status != "created")
					throw new Refusal(409, "The envelope is " + stored.Envelope.Status + "; signers are added before it is sent.");
				if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
					throw new Refusal(400, "A signer needs a name and an e-mail address.");
				var next = recipients.Signers.Select(s => s.RecipientId).Concat(recipients.CarbonCopies.Select(c => c.RecipientId)).Select(id => int.TryParse(id, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
				recipients.Signers.Add(new Signer { Name = name.Trim(), Email = email.Trim(), RecipientId = next.ToString(), RoutingOrder = "1", Status = "created" });
				stored.Envelope.LastModifiedDateTime = Now();
				Log(stored, "Signer " + name.Trim() + " (" + email.Trim() + ") added by the sender");
				return stored.Envelope.Status;
			}
		}

		public string Send(string envelopeId)
		{
			lock (gate)
			{
				var stored = Find(envelopeId);
				if (stored.Envelope.Status != "created")
					throw new Refusal(409, "The envelope is " + stored.Envelope.Status + " already.");
				Dispatch(stored);
				return stored.Envelope.Status;
			}
		}

		public string Sign(string envelopeId, string email)
		{
			return Act(envelopeId, email, null);
		}

		public string Decline(string envelopeId, string email, string reason)
		{
			return Act(envelopeId, email, reason ?? "");
		}

		static int Order(Signer signer)
		{
			return int.TryParse(signer.RoutingOrder, out var order) ? order : 1;
		}

		string Act(string envelopeId, string email, string declineReason)
		{
			lock (gate)
			{
				var stored = Find(envelopeId);
				var envelope = stored.Envelope;
				if (envelope.Status != "sent" && envelope.Status != "delivered")
					throw new Refusal(409, "The envelope is " + envelope.Status + ", not out for signing.");
				var pending = envelope.Recipients.Signers.Where(s => s.Status != "completed").ToList();
				var signer = pending.Find(s => string.Equals(s.Email, email, StringComparison.OrdinalIgnoreCase));
				if (signer == null)
					throw new Refusal(404, "No signer " + email + " waits to sign this envelope.");
				var turn = pending.Min(Order);
				if (Order(signer) > turn)
					throw new Refusal(409, signer.Email + " signs after the signers of routing order " + turn + ".");
				var now = Now();
				signer.DeliveredDateTime = signer.DeliveredDateTime ?? now;
				envelope.StatusChangedDateTime = envelope.LastModifiedDateTime = now;
				// The envelope status stays "sent" while signers act. It never becomes "delivered"
				// here, as it does in the real service once recipients open it.
				if (declineReason == null)
				{
					signer.Status = "completed";
					signer.SignedDateTime = now;
					Log(stored, "Signed by " + signer.Name + " (" + signer.Email + ")");
				}
				else
				{
					signer.Status = envelope.Status = "declined";
					signer.DeclinedDateTime = envelope.DeclinedDateTime = now;
					signer.DeclinedReason = declineReason;
					Log(stored, "Declined by " + signer.Name + " (" + signer.Email + "): " + declineReason);
				}
				// If this comment is read before the last signer's outcome: a decline already set
				// the envelope to "declined" above. It cannot then reach "completed", because the
				// declining signer is not completed.
				if (envelope.Recipients.Signers.All(s => s.Status == "completed"))
				{
					envelope.Status = "completed";
					envelope.CompletedDateTime = now;
					foreach (var copy in envelope.Recipients.CarbonCopies)
						copy.Status = "completed";
					Log(stored, "Envelope completed");
				}
				return envelope.Status;
			}
		}

		// Stands in for the e-mails the service sends: the envelopes in which this address is a recipient.
		string Inbox(string email)
		{
			var lines = envelopes.Values.Select(s => s.Envelope)
				.Where(e => e.Recipients.Signers.Any(s => string.Equals(s.Email, email, StringComparison.OrdinalIgnoreCase)) || e.Recipients.CarbonCopies.Any(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase)))
				.Select(e => e.EnvelopeId + "  " + e.Status + "  " + e.EmailSubject + "  (yours: " + string.Join(", ", e.Recipients.Signers.Where(s => string.Equals(s.Email, email, StringComparison.OrdinalIgnoreCase)).Select(s => s.Status)) + ")");
			return string.Join("\n", lines) + "\n";
		}

		string SenderPage(NameValueCollection form, bool post)
		{
			var stored = Find(form["envelopeId"]);
			var id = stored.Envelope.EnvelopeId;
			var note = "";
			if (post)
			{
				try { note = "Envelope " + (form["action"] == "send" ? Send(id) : AddSigner(id, form["name"], form["email"])) + "."; }
				catch (Refusal refusal) { note = refusal.Message; }
			}
			string H(string text) => WebUtility.HtmlEncode(text ?? "");
			var envelope = stored.Envelope;
			var page = new StringBuilder("<!DOCTYPE html><html><head><title>Sender view</title></head><body>");
			page.Append("<h1>" + H(envelope.EmailSubject) + "</h1><p>" + H(envelope.EmailBlurb) + "</p><p><b>" + H(note) + "</b></p>");
			page.Append("<p>Envelope " + H(id) + ": " + H(envelope.Status) + "</p><p>Documents: " + H(string.Join(", ", stored.Documents.Select(d => d.Name))) + "</p><ul>");
			foreach (var signer in envelope.Recipients.Signers)
				page.Append("<li>" + H(signer.Name) + " &lt;" + H(signer.Email) + "&gt; " + H(signer.Status) + "</li>");
			page.Append("</ul>");
			if (envelope.Status == "created")
				page.Append("<form method=\"post\" action=\"/people/sender\"><input type=\"hidden\" name=\"envelopeId\" value=\"" + H(id) + "\">"
					+ "Name <input name=\"name\"> E-mail <input name=\"email\"> <button name=\"action\" value=\"add\">Add signer</button> <button name=\"action\" value=\"send\">Send</button></form>");
			return page.Append("</body></html>").ToString();
		}
	}
}
