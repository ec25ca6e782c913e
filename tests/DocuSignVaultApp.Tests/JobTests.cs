/*
 * Runs a VaultApplication inside a vault loaded from a sample JSON file, against a DocuSignStandIn
 * server, and checks what users and scheduled tasks get from it. Host wires these parts together
 * in a fixed order: start the server, load the vault, optionally set a TestLicence, store the
 * configuration with the server's FunctionUrl written in, and only then call StartOperations.
 * Tests act as vault users through Host's check-in, transition and extension-method helpers, run
 * due tasks with RunTasks, and read results from object properties and from the server's envelope
 * list. Both classes join the MFTags collection, so xUnit does not run them in parallel with
 * PlaceholderTests.
 */
using DocuSignServer;
using DocuSignVaultApp;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain.ClientDirective;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace DocuSignVaultApp.Tests
{
	/// <summary>A licence manager of the tests alone: it reports a valid licence, so the tests reach the jobs behind the check.</summary>
	class TestLicence : LicenseManagerBase<DocuSignLicense>
	{
		/// <summary>
		/// The status reported on every evaluation, fixed at construction.
		/// </summary>
		readonly MFApplicationLicenseStatus status;
		public TestLicence(MFApplicationLicenseStatus status = MFApplicationLicenseStatus.MFApplicationLicenseStatusValid) { this.status = status; }
		/// <summary>
		/// Ignores the vault and the refresh flag, so each evaluation reports the same status. The
		/// default status is Valid.
		/// </summary>
		public override void Evaluate(Vault vault, bool refresh) { LicenseStatus = status; }
	}

	/// <summary>
	/// The only context data the dashboard and command calls below receive is the vault session.
	/// </summary>
	class Context : IConfigurationRequestContext { public Vault Vault { get; set; } }

	/// <summary>The sample vault in the host stand-in, the application started in it, and the DocuSign stand-in on 127.0.0.1.</summary>
	sealed class Host : IDisposable
	{
		/// <summary>
		/// Started in the constructor. Tests compare its BaseUrl, FunctionUrl, users and envelopes
		/// with what the application produced.
		/// </summary>
		public readonly DocuSignStandIn Server = new DocuSignStandIn();
		public readonly VaultStore Store;
		public readonly VaultApplication App = new VaultApplication();

		/// <summary>
		/// With licensed false the application keeps its own License. With configure false nothing
		/// is stored, for tests that save a configuration later through SaveConfiguration. The edit
		/// is applied to the parsed sample configuration.
		/// </summary>
		public Host(bool licensed = true, Action<JObject> edit = null, bool configure = true)
		{
			// The server must be started before Config runs, because Config reads
			// Server.FunctionUrl.
			Server.Start(0);
			Store = MFilesServer.Program.LoadVault(Sample("vault.json"));
			if (licensed) App.License = new TestLicence();
			// The configuration is stored by the server session under the namespace
			// "DocuSignVaultApp" and key "Config", before StartOperations.
			if (configure) Store.Session("(server)").NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFConfigurationValue, "DocuSignVaultApp", Named("Config", Config("config.json", edit)));
			App.StartOperations(Store.Session("(server)"));
		}

		/// <summary>
		/// Walks up from the test binary folder, one parent at a time, until
		/// stubs/MFilesServer/sample/name exists. If no ancestor holds the file, the walk passes
		/// the root, dir becomes null, and dir.FullName throws.
		/// </summary>
		public static string Sample(string name)
		{
			var dir = new DirectoryInfo(AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "stubs", "MFilesServer", "sample", name))) dir = dir.Parent;
			return Path.Combine(dir.FullName, "stubs", "MFilesServer", "sample", name);
		}

		/// <summary>
		/// The Azure_Function_Url override comes before the edit, so an edit that replaces
		/// AdvancedConf also removes that URL. The fetch-limit theory restores the URL for this
		/// reason.
		/// </summary>
		public string Config(string file, Action<JObject> edit = null)
		{
			var j = JObject.Parse(File.ReadAllText(Sample(file)));
			j["AdvancedConf"]["Azure_Function_Url"] = Server.FunctionUrl;
			edit?.Invoke(j);
			return j.ToString();
		}

		/// <summary>The configuration with the value at the JSON path replaced.</summary>
		public static Action<JObject> Edit(string path, string json) => j => j.SelectToken(path).Replace(JToken.Parse(json));
		/// <summary>
		/// Builds one-entry named values, for storing a configuration under a single key.
		/// </summary>
		public static NamedValues Named(string key, string value) { var n = new NamedValues(); n[key] = value; return n; }
		/// <summary>
		/// Takes the first property definition with the alias. Enumerable.First throws if the alias
		/// is unknown.
		/// </summary>
		public int Prop(string alias) => Store.PropertyDefs.First(d => d.Alias == alias).ID;
		/// <summary>
		/// Reads as the server session, so reading never depends on a user's permissions.
		/// </summary>
		public PropertyValues Props(int id, int type = 0) => Store.Session("(server)").ObjectPropertyOperations.GetProperties(new ObjVer { Type = type, ID = id });
		/// <summary>
		/// The null-conditional returns null when the object lacks the property. The empty-sender
		/// test relies on this.
		/// </summary>
		public string Text(int id, string alias) => Props(id).SearchForPropertyEx(Prop(alias), true)?.TypedValue.DisplayValue;
		/// <summary>
		/// Has no null guard, unlike Text, so it throws if property 39 is absent.
		/// </summary>
		public string State(int id) => Props(id).SearchForPropertyEx(39, true).TypedValue.DisplayValue;

		/// <summary>A user's check-in of one changed value, undone when the check-in is refused.</summary>
		public void Set(int id, string alias, object value, string account = "alice")
		{
			// The data type comes from the property definition, so the value must be convertible
			// to it.
			var property = new PropertyValue { PropertyDef = Prop(alias) };
			property.TypedValue.SetValue(Store.PropertyDefs.First(d => d.Alias == alias).DataType, value);
			CheckIn(id, property, account);
		}

		/// <summary>
		/// Checks out as the account, then sets the value and checks in. If either step throws, the
		/// checkout is undone and the same exception rethrown. This way a refused check-in leaves
		/// the object checked in for later steps, and the test sees the application's own error.
		/// </summary>
		public void CheckIn(int id, PropertyValue value, string account = "alice")
		{
			var user = Store.Session(account);
			var objVer = user.ObjectOperations.CheckOut(new ObjID { Type = 0, ID = id }).ObjVer;
			try
			{
				user.ObjectPropertyOperations.SetProperty(objVer, value);
				user.ObjectOperations.CheckIn(objVer);
			}
			catch
			{
				user.ObjectOperations.UndoCheckout(objVer);
				throw;
			}
		}

		public void Transition(int id, string alias)
		{
			// Writes the transition's ID into property 99 and checks in as the default account.
			// The alias is searched across the transitions of every workflow, and the first match
			// is used.
			var move = new PropertyValue { PropertyDef = 99 };
			move.TypedValue.SetValue(MFDataType.MFDatatypeLookup, Store.Workflows.SelectMany(w => w.StateTransitions).First(t => t.Alias == alias).ID);
			CheckIn(id, move);
		}

		/// <summary>
		/// Matches on the object's Envelope ID. Enumerable.Single throws if no envelope, or more
		/// than one, carries it.
		/// </summary>
		public DocuSign.eSign.Model.Envelope Envelope(int id) => Server.Envelopes.Single(e => e.EnvelopeId == Text(id, "PD.DocuSign.Envelope"));
		/// <summary>
		/// Runs the named extension method in the account's session. Input defaults to an empty
		/// string.
		/// </summary>
		public string Call(string method, string input = "", string account = "alice") => Store.Session(account).ExtensionMethodOperations.ExecuteVaultExtensionMethod(method, input);
		/// <summary>A signer acts at least a second after the last change the object records, as people do.</summary>
		public void Sign(int id, string email, string declineReason = null)
		{
			// A 1100 ms sleep keeps the signing more than one second after the object's last
			// change.
			System.Threading.Thread.Sleep(1100);
			if (declineReason == null) Server.Sign(Envelope(id).EnvelopeId, email); else Server.Decline(Envelope(id).EnvelopeId, email, declineReason);
		}

		/// <summary>
		/// Runs every task due by now plus the given minutes and returns what RunDueTasks returns.
		/// For example, RunTasks(30) also runs tasks scheduled up to half an hour ahead.
		/// </summary>
		public int RunTasks(double minutes = 0) => App.TaskManager.RunDueTasks(DateTime.UtcNow.AddMinutes(minutes));
		/// <summary>
		/// Only the server is disposed; the vault store is not.
		/// </summary>
		public void Dispose() => Server.Dispose();
	}

	[Collection("MFTags")]
	public class JobTests
	{
		[Fact]
		public void StartInAVault_UpgradesStoredConfigurationCreatesValueListAndSchedulesTasks()
		{
			// A removed credential is seeded so the test can see the application rewrite the
			// stored configuration on start.
			using var host = new Host(edit: j => j["DocuSign_Password"] = "old");
			var server = host.Store.Session("(server)");
			Assert.DoesNotContain("DocuSign_Password", (string)server.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, "DocuSignVaultApp")["Config"]);
			int list = server.ValueListOperations.GetValueListIDByAlias("MF.VL.SignatureType");
			// The signature type list must hold exactly the items 1 to 7, in that order.
			Assert.Equal(Enumerable.Range(1, 7), host.Store.ValueListItems.Where(i => i.ValueListID == list).Select(i => i.ID));
			// Exactly two tasks, in this order: the document fetch, then the licence check.
			Assert.Equal(new[] { VaultApplication.TaskTypeRecurringDocumentFetchTask, VaultApplication.TaskTypeRecurringLicenseCheckTask }, host.App.TaskManager.Tasks.Select(t => t.TaskType));
			Assert.True(host.App.IsLicenseValid);
		}

		[Fact]
		public void ConfigurationSave_ReportsFindingsAndBroadcastsTheUpdate()
		{
			using var host = new Host(configure: false);
			// The invalid sample yields two findings, in this order.
			var findings = host.App.SaveConfiguration(host.Config("config-invalid.json"));
			Assert.Equal(new[] { "MF_PD_DocuSign_Status", "MF_SC_DocuSign_Unsigned_SentForSigning" }, findings.Select(f => f.Reference));
			Assert.Empty(host.App.SaveConfiguration(host.Config("config.json")));
			// The two saves so far leave two broadcasts, so the save that had findings counts too.
			Assert.Equal(2, host.App.TaskManager.SentBroadcasts.Count);
			// Carol's user ID comes from the server's account. Authorizing her needs a login, and
			// a save reports that as a finding.
			var carolFindings = host.App.SaveConfiguration(host.Config("config.json", j => j["DocuSign_UserId"] = host.Server.Account.Users.Single(u => u.Email == "carol@example.com").UserId));
			Assert.Contains(carolFindings, f => f.Reference == "DocuSign User ID" && f.Description == "Authorization by login required.");
		}

		[Fact]
		public void Dashboard_ShowsVersionAndAuthenticationStatus()
		{
			using var host = new Host();
			string dashboard = host.App.GetDashboardContent(new Context { Vault = host.Store.Session("alice") });
			Assert.Contains("v.3.0.60.0", dashboard);
			Assert.Contains("status-ok", dashboard);
		}

		[Fact]
		public void AuthenticateCommand_GivesTheOAuthDirectiveFromTheAzureConfiguration()
		{
			using var host = new Host();
			var context = new Context { Vault = host.Store.Session("alice") };
			var ops = new ClientOperations();
			// The Authenticate button command is looked up by ID and executed, and it records its
			// directives in ops.
			host.App.GetCommands(context).Single(c => c.ID == "cmdButtonCommand__Authenticate").Execute(context, ops);
			// Exactly one directive of type AuthenticateUser, with a single authentication option.
			var request = Assert.IsType<AuthenticateUser>(Assert.Single(ops.Directives)).AuthenticationOptions.Single();
			Assert.Equal(host.Server.Account.Azure["ClientId"], request.Configuration["ClientID"]);
			Assert.StartsWith(host.Server.BaseUrl, request.Configuration["AuthorizationEndpoint"]);
		}

		[Fact]
		public void Licence_HandedByHostAllowsSendingAndTheRecurringCheckRevokesIt()
		{
			// Without a licence, the send transition is refused at check-in.
			using var host = new Host(licensed: false);
			var error = Assert.Throws<InformationalException>(() => host.Transition(1, "TR.DocuSign.Send"));
			Assert.Contains("license is in an invalid state", error.Message);
			// A valid TestLicence makes SetApplicationLicense mark the licence valid. The plain
			// LicenseManagerBase then set makes the recurring check, run through RunTasks, revoke
			// it.
			host.App.License = new TestLicence();
			host.App.SetApplicationLicense("licence text");
			Assert.True(host.App.IsLicenseValid);
			host.App.License = new LicenseManagerBase<DocuSignLicense>();
			host.RunTasks();
			Assert.False(host.App.IsLicenseValid);
		}

		[Fact]
		public void SendThroughTransition_CreatesEnvelopeAndWritesItsDataBack()
		{
			using var host = new Host();
			host.Transition(1, "TR.DocuSign.Send");
			var envelope = host.Envelope(1);
			Assert.Equal("sent", envelope.Status);
			Assert.Equal(new[] { "signer1@example.com", "signer2@example.com" }, envelope.Recipients.Signers.Select(s => s.Email));
			// The second signer's access code equals the object's AccessCode property.
			Assert.Equal(host.Text(1, "PD.DocuSign.AccessCode"), envelope.Recipients.Signers[1].AccessCode);
			Assert.Contains(envelope.Recipients.Signers[0].Tabs.SignHereTabs, t => t.AnchorString == "<#DS1#>");
			Assert.Equal("sent", host.Text(1, "PD.DocuSign.Status"));
			// Only Signer One is listed as waiting right after sending.
			Assert.Equal("Signer One", host.Text(1, "PD.Signers.Waiting"));
			Assert.Equal("Sent for Signing", host.State(1));
		}

		[Fact]
		public void VoidThroughTransition_VoidsTheEnvelope()
		{
			using var host = new Host();
			host.Transition(1, "TR.DocuSign.Send");
			host.Transition(1, "TR.DocuSign.Void");
			Assert.Equal("voided", host.Envelope(1).Status);
			Assert.Equal("Voided", host.State(1));
		}

		[Fact]
		public void DuplicateEnvelopeId_IsRefusedAtCheckIn()
		{
			using var host = new Host();
			host.Transition(1, "TR.DocuSign.Send");
			// Object 2 gets object 1's Envelope ID, so the duplicate check refuses the check-in
			// with this exact message.
			var copy = new PropertyValue { PropertyDef = host.Prop("PD.DocuSign.Envelope") };
			copy.TypedValue.SetValue(MFDataType.MFDatatypeText, host.Text(1, "PD.DocuSign.Envelope"));
			var error = Assert.Throws<InformationalException>(() => host.CheckIn(2, copy));
			Assert.Equal("Adding a duplicate value for Envelope ID is restricted.", error.Message);
		}

		[Fact]
		public void QuickSend_ReturnsSenderViewAndRecordsTheEnvelope()
		{
			using var host = new Host();
			// Bob quick-sends object 3. The reply is a sender-view URL on the server, and the
			// envelope stays in the created status.
			string url = host.Call("OpenSenderView", "[\"0\",\"3\",\"-1\"]", "bob");
			Assert.StartsWith(host.Server.BaseUrl + "/people/sender", url);
			Assert.Equal("created", host.Envelope(3).Status);
			Assert.Equal("Bob Sender", host.Text(3, "PD.DocuSign.Sender"));
		}

		[Fact]
		public void QuickSend_RefusesReadOnlyUserAndUserWithoutDocuSignAccountWhenIntegrationSendingIsOff()
		{
			// Integration-account sending is off. Rita fails the edit permission check.
			using var host = new Host(edit: j => j["QuickSendAndSignPropConf"]["DocuSign_Default_Integration_Account_Sending_Enabled"] = false);
			Assert.Contains("edit permission is needed", Assert.Throws<InformationalException>(() => host.Call("OpenSenderView", "[\"0\",\"3\",\"-1\"]", "rita")).Message);
			// Dave has a vault login and an email, but no DocuSign user, so he is refused. Neither
			// attempt creates an envelope.
			host.Store.LoginAccounts.Add(new LoginAccount { AccountName = "dave", EmailAddress = "dave@example.com" });
			var error = Assert.Throws<InformationalException>(() => host.Call("OpenSenderView", "[\"0\",\"3\",\"-1\"]", "dave"));
			Assert.Contains("you have no DocuSign account", error.Message);
			Assert.Empty(host.Server.Envelopes);
		}

		[Fact]
		public void QuickSendClientSettings_AnswerFromTheConfiguration()
		{
			using var host = new Host();
			// Three button flags, all true in the sample configuration.
			Assert.Equal("[true,true,true]", host.Call("GetButtonConfiguration"));
			Assert.Equal("[]", host.Call("GetWorkflowStatesConfiguration"));
			Assert.Equal("[0]", host.Call("GetObjectTypesConfiguration"));
		}

		[Fact]
		public void RecurringFetch_BringsSignedDocumentSummarySignersProgressAndState()
		{
			using var host = new Host();
			host.Transition(1, "TR.DocuSign.Send");
			// After one of two signers signs, one immediate fetch writes progress 1/2 and the
			// signed-signer list.
			host.Sign(1, "signer1@example.com");
			host.RunTasks();
			Assert.Equal("1/2", host.Text(1, "PD.DocuSign.Progress"));
			Assert.Equal("Signer One", host.Text(1, "PD.Signers.Signed"));
			host.Sign(1, "signer2@example.com");
			// Looks 30 minutes ahead, so tasks scheduled later than now are also run.
			host.RunTasks(30);
			Assert.Equal("completed", host.Text(1, "PD.DocuSign.Status"));
			Assert.Equal("Signed", host.State(1));
			// Signing times hold one line per signer, Signer One first.
			Assert.StartsWith("Signer One (signer1@example.com)", host.Text(1, "PD.DocuSign.SigningTimes"));
			Assert.Contains("\nSigner Two (signer2@example.com)", host.Text(1, "PD.DocuSign.SigningTimes"));
			var files = host.Store.Session("(server)").ObjectFileOperations.GetFiles(new ObjVer { Type = 0, ID = 1 });
			Assert.Contains(files, f => f.Title == "Summary");
		}

		[Fact]
		public void RecurringFetch_DeclineBringsDeclinedStateAndUnknownEnvelopeIsRemoved()
		{
			using var host = new Host();
			var culture = CultureInfo.CurrentCulture;
			// Sending, declining and fetching run under fi-FI. The culture is restored only around
			// the task run.
			CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
			host.Transition(1, "TR.DocuSign.Send");
			host.Sign(1, "signer1@example.com", "Wrong terms");
			var unknown = new PropertyValue { PropertyDef = host.Prop("PD.DocuSign.Envelope") };
			// A random GUID gives object 3 an envelope ID that the server does not know.
			unknown.TypedValue.SetValue(MFDataType.MFDatatypeText, Guid.NewGuid().ToString());
			host.CheckIn(3, unknown);
			try { host.RunTasks(); } finally { CultureInfo.CurrentCulture = culture; }
			Assert.Equal("Declined", host.State(1));
			Assert.Equal("Signer One", host.Text(1, "PD.Signers.Declined"));
			// The fetch marks the unknown envelope as removed.
			Assert.Equal("removed", host.Text(3, "PD.DocuSign.Status"));
		}

		[Fact]
		public void ConfigurationBroadcast_ReloadsTheStoredConfiguration()
		{
			using var host = new Host();
			// Stores a configuration with quick send disabled directly in named-value storage,
			// bypassing SaveConfiguration. Only the broadcast that follows makes the application
			// answer with it.
			host.Store.Session("(server)").NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFConfigurationValue, "DocuSignVaultApp",
				Host.Named("Config", host.Config("config.json", j => j["QuickSendAndSignPropConf"]["DocuSign_Quick_Send_and_Sign_Enabled"] = false)));
			host.App.TaskManager.ReceiveBroadcast(VaultApplication.DocuSignConcurrentBackgroundOperationTaskQueueId, VaultApplication.BroadcastTaskUpdateConfiguration);
			Assert.Equal("[false,true,true]", host.Call("GetButtonConfiguration"));
		}
	}
}

namespace DocuSignVaultApp.Tests
{
	/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
	[Collection("MFTags")]
	public class JobRuleTests
	{
		/// <summary>
		/// Each row edits one JSON path of the valid sample and expects a finding with the given
		/// reference. For example, row 1 renames the second signer group's alias to PD.Signers.
		/// </summary>
		[Theory]
		[InlineData("DocuSign_Workflow_Conf[0].signerGroupsList[1].signerGroupAlias", "'PD.Signers'", "signerGroupAlias")]
		[InlineData("AdvancedPropConf.MF_PD_DocuSign_AccessCode", "null", "MF_PD_DocuSign_AccessCode")]
		[InlineData("DocuSign_Workflow_Conf[0].signerGroupsList[0].propertyList.signatureType", "5", "DocuSign signature types are faulty.")]
		public void ConfigurationSave_FindsEachFault(string path, string json, string reference)
		{
			using var host = new Host(configure: false);
			var findings = host.App.SaveConfiguration(host.Config("config.json", Host.Edit(path, json)));
			Assert.Contains(findings, f => f.Reference == reference);
		}

		/// <summary>
		/// Rows give the status, then validity after the licence is handed over, then validity
		/// after the recurring check. Trial stays valid. StandaloneLicensed is refused on hand-over
		/// but accepted by the check. GracePeriod is refused by both.
		/// </summary>
		[Theory]
		[InlineData(MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial, true, true)]
		[InlineData(MFApplicationLicenseStatus.MFApplicationLicenseStatusStandaloneLicensed, false, true)]
		[InlineData(MFApplicationLicenseStatus.MFApplicationLicenseStatusGracePeriod, false, false)]
		public void Licence_StatusDecidesWhetherSendingIsAllowed(MFApplicationLicenseStatus status, bool afterHanding, bool afterRecurringCheck)
		{
			using var host = new Host();
			host.App.License = new TestLicence(status);
			host.App.SetApplicationLicense("licence text");
			Assert.Equal(afterHanding, host.App.IsLicenseValid);
			// Reset to true, so the recurring check's own verdict is what gets asserted.
			host.App.IsLicenseValid = true;
			host.App.CheckDocuSignLicenseStatusChanges();
			Assert.Equal(afterRecurringCheck, host.App.IsLicenseValid);
		}

		[Fact]
		public void Send_OfDynamicPlaceholdersAnchorsEachSignerOfTheGroupAndHidesThem()
		{
			using var host = new Host();
			// Object 2 uses group markers, one numbered anchor per signer of the group.
			host.Transition(2, "TR.DocuSign.Send");
			var signers = host.Envelope(2).Recipients.Signers;
			Assert.Equal(new[] { "<#DS.Signers.1#>", "<#DS.Signers.2#>" }, signers.Select(s => s.Tabs.SignHereTabs.Single().AnchorString));
			// The files collection is indexed from 1 here. Version 2 shows the file was rewritten
			// once when its markers were hidden.
			Assert.Equal(2, host.Store.Session("alice").ObjectFileOperations.GetFiles(new ObjVer { Type = 0, ID = 2 })[1].Version);
		}

		[Fact]
		public void Send_IsRefusedForAnObjectThatHasAnEnvelope()
		{
			using var host = new Host();
			// A hand-set Envelope ID makes the send refused. The state stays Unsigned, and no
			// envelope is created.
			host.Set(1, "PD.DocuSign.Envelope", "set by hand");
			Assert.Contains("envelope property has already been filled", Assert.Throws<InformationalException>(() => host.Transition(1, "TR.DocuSign.Send")).Message);
			Assert.Equal("Unsigned", host.State(1));
			Assert.Empty(host.Server.Envelopes);
		}

		[Fact]
		public void Send_OfAWorkflowWithoutSignerGroupsIsRefusedWithAMessage()
		{
			using var host = new Host(configure: false);
			// An empty signer group list is saved, then refused at send with a message naming
			// Signer Group properties.
			host.App.SaveConfiguration(host.Config("config.json", Host.Edit("DocuSign_Workflow_Conf[0].signerGroupsList", "[]")));
			Assert.Contains("Signer Group properties", Assert.Throws<InformationalException>(() => host.Transition(1, "TR.DocuSign.Send")).Message);
			Assert.Empty(host.Server.Envelopes);
		}

		[Fact]
		public void DuplicateEnvelopeId_CheckDoesNotBlockCheckInsBeforeTheApplicationIsConfigured()
		{
			// With no configuration stored, an ordinary check-in still goes through.
			using var host = new Host(configure: false);
			host.Set(2, "PD.DocuSign.Message", "edited");
			Assert.Equal("edited", host.Text(2, "PD.DocuSign.Message"));
		}

		[Fact]
		public void DuplicateEnvelopeId_AlreadyHeldDoesNotBlockLaterCheckIns()
		{
			using var host = new Host();
			host.Set(1, "PD.DocuSign.Envelope", "shared");
			// Writes object 1's Envelope ID into object 2's latest version directly in the store,
			// skipping check-in and its duplicate check. A later edit of object 2 must still pass.
			host.Store.Find(0, 2).Latest.Properties.Set(new PropertyValue { PropertyDef = host.Prop("PD.DocuSign.Envelope"), TypedValue = host.Props(1).SearchForPropertyEx(host.Prop("PD.DocuSign.Envelope"), true).TypedValue });
			host.Set(2, "PD.DocuSign.Message", "still editable");
			Assert.Equal("still editable", host.Text(2, "PD.DocuSign.Message"));
		}

		[Fact]
		public void QuickSend_WithANonAdminIntegrationUserSendsWithTheIntegrationAccount()
		{
			// A second DocuSignStandIn is made only to read bob's user ID. The ID is quoted so
			// that JToken.Parse reads it as a string.
			using var host = new Host(edit: Host.Edit("DocuSign_UserId", "'" + new DocuSignStandIn().Account.Users.Single(u => u.Email == "bob@example.com").UserId + "'"));
			host.Call("OpenSenderView", "[\"0\",\"3\",\"-1\"]", "alice");
			Assert.Equal("created", host.Envelope(3).Status);
			// Sending through the integration account leaves the Sender property empty.
			Assert.Null(host.Text(3, "PD.DocuSign.Sender"));
		}

		[Fact]
		public void QuickSend_OfADamagedPdfFailsInsteadOfAnsweringEmpty()
		{
			using var host = new Host();
			var file = host.Store.Session("(server)").ObjectFileOperations.GetFiles(new ObjVer { Type = 0, ID = 3 })[1];
			// The first file of object 3 gets three bytes as its content, so the quick send must
			// throw and create no envelope.
			host.Store.FileContents[(file.ID, file.Version)] = new byte[] { 1, 2, 3 };
			Assert.ThrowsAny<Exception>(() => host.Call("OpenSenderView", "[\"0\",\"3\",\"-1\"]", "bob"));
			Assert.Empty(host.Server.Envelopes);
		}

		[Fact]
		public void RecurringFetch_WritesProgressForASingleSignerGroup()
		{
			using var host = new Host();
			// With a single signer group, one signature of two still yields progress 1/2.
			host.Transition(2, "TR.DocuSign.Send");
			host.Sign(2, "signer1@example.com");
			host.RunTasks();
			Assert.Equal("1/2", host.Text(2, "PD.DocuSign.Progress"));
		}

		[Fact]
		public void RecurringFetch_AfterTheFirstConfigurationSaveRunsWithoutError()
		{
			using var host = new Host(configure: false);
			host.App.SaveConfiguration(host.Config("config.json"));
			host.Call("OpenSenderView", "[\"0\",\"3\",\"-1\"]", "bob");
			var log = new StringWriter();
			// Log output is captured while tasks run after the configuration is saved post-start,
			// then sent back to standard error.
			MFiles.VAF.Common.SysUtils.Log = log;
			try { host.RunTasks(); } finally { MFiles.VAF.Common.SysUtils.Log = Console.Error; }
			Assert.DoesNotContain("[Error]", log.ToString());
		}

		/// <summary>
		/// Row 1 turns the signed-document fetch off. Row 2 replaces AdvancedConf with
		/// demo-environment query limiting at 5000.
		/// </summary>
		[Theory]
		[InlineData("AdvancedConf.DocuSign_Fetch_Signed_Documents", "false")]
		[InlineData("AdvancedConf", "{ 'DocuSign_Use_Demo_Environment': true, 'DocuSign_Use_DocuSign_Query_Limiting': true, 'DocuSign_Query_Limit': 5000 }")]
		public void RecurringFetch_IsHeldBackByTheSwitchAndTheQueryLimit(string path, string json)
		{
			// Row 2 replaces the whole AdvancedConf, dropping Azure_Function_Url. The lambda
			// therefore keeps the URL and writes it back after the edit.
			using var host = new Host(edit: j => { var url = j["AdvancedConf"]["Azure_Function_Url"]; Host.Edit(path, json)(j); j["AdvancedConf"]["Azure_Function_Url"] = url; });
			host.Transition(1, "TR.DocuSign.Send");
			host.Sign(1, "signer1@example.com");
			host.Sign(1, "signer2@example.com");
			host.RunTasks();
			// The object stays sent even though the server's envelope is completed.
			Assert.Equal("sent", host.Text(1, "PD.DocuSign.Status"));
			Assert.Equal("completed", host.Envelope(1).Status);
		}
	}
}
