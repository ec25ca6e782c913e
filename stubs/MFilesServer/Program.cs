// Stands in for the document-management server's host program: it builds the vault from a vault
// definition file, starts the vault application in it, and then carries out what the server's users
// do, one typed command per line on standard input. Event-log lines go to standard error.
//
// Usage: dotnet run --project stubs/MFilesServer -- <vault definition file>
using DocuSignVaultApp;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace MFilesServer
{
	/// <summary>The user who opens the dashboard or runs its command.</summary>
	class RequestContext : IConfigurationRequestContext
	{
		public Vault Vault { get; set; }
	}

	public static class Program
	{
		const string Help = @"Commands (an object is its ID for a document, or type-ID, e.g. 101-2):
  config <file.json>               save the configuration (prints the findings; then the update runs)
  dashboard                        show the application's dashboard
  command <id>                     run a dashboard command (prints the directives)
  license <file>                   hand the application a licence file
  transition <object> <id|alias>   apply a workflow state transition (check-out, set, check-in)
  set <object> <property> [value]  set a property (ID or alias); lookups as IDs: 1,3; no value clears it
  call <method> [input]            call a vault extension method, e.g. call OpenSenderView [""0"",""3"",""-1""]
  login <account>                  act as another login account
  tasks [minutes]                  run the due background tasks, the clock advanced by the minutes
  broadcast [task type]            receive a broadcast from another server (default: configuration update)
  show <object>                    show an object's latest version: properties and files
  help                             this list
  quit                             stop the server (also at the end of input)";

		static VaultStore store;
		static VaultApplication app;
		static Vault user;

		static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: MFilesServer <vault definition file>");
				return 2;
			}
			store = LoadVault(args[0]);
			Console.WriteLine($"Vault \"{store.Name}\" {store.Session("(server)").GetGUID()}: {store.PropertyDefs.Count} property definitions, {store.ObjectTypes.Count} object types and value lists, {store.Classes.Count} classes, {store.Workflows.Count} workflows, {store.LoginAccounts.Count} login accounts.");
			foreach (var o in store.Objects)
			{
				var properties = store.Session("(server)").ObjectPropertyOperations.GetProperties(o.Latest.ObjVer);
				Console.WriteLine($"  {Ref(o.Type, o.ID)} {TypeName(o.Type)} \"{properties.SearchForPropertyEx(0, true)?.TypedValue.DisplayValue}\" {State(properties)}".TrimEnd());
			}
			app = new VaultApplication();
			app.StartOperations(store.Session("(server)"));
			var definition = app.ApplicationDefinition;
			Console.WriteLine($"Application {definition.Name} {definition.Version} {{{definition.Guid}}} started.");
			user = store.Session(store.LoginAccounts.FirstOrDefault()?.AccountName ?? "(server)");
			Console.WriteLine($"Acting as {user.SessionInfo.AccountName}. Type \"help\" for the commands.");
			while (true)
			{
				Console.Write(user.SessionInfo.AccountName + "> ");
				var line = Console.ReadLine();
				if (line == null) { Console.WriteLine(); break; }
				if (Console.IsInputRedirected) Console.WriteLine(line);
				var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0) continue;
				if (words[0] == "quit") break;
				try { Run(words[0], words.Length > 1 ? words[1].Trim() : ""); }
				catch (Exception e) { Console.WriteLine("Error: " + UserMessage(e)); }
			}
			return 0;
		}

		static void Run(string command, string rest)
		{
			var arguments = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			switch (command)
			{
				case "help": Console.WriteLine(Help); break;
				case "config":
					var findings = app.SaveConfiguration(File.ReadAllText(Need(arguments, 1)[0]));
					Console.WriteLine(findings.Count == 0 ? "Saved. No findings." : "Saved. Findings:\n" + string.Join("\n", findings.Select(f => "  " + f.ToString().Replace("\n", "\n    "))));
					break;
				case "dashboard": Console.WriteLine(Readable(XElement.Parse(app.GetDashboardContent(Context()))).Trim()); break;
				case "command":
					var commands = app.GetCommands(Context()).ToList();
					var cmd = commands.FirstOrDefault(c => c.ID == rest) ?? throw new ArgumentException("No command \"" + rest + "\". The commands: " + string.Join(", ", commands.Select(c => c.ID)));
					var ops = new ClientOperations();
					cmd.Execute(Context(), ops);
					Console.WriteLine(ops.Directives.Count == 0 ? "No directives." : string.Join("\n", ops.Directives));
					break;
				case "license":
					app.SetApplicationLicense(File.ReadAllText(Need(arguments, 1)[0]));
					Console.WriteLine(app.License.ToString().Trim());
					break;
				case "transition":
					Need(arguments, 2);
					var id = Obj(arguments[0]);
					var transition = store.Workflows.SelectMany(w => w.StateTransitions).FirstOrDefault(t => t.Alias == arguments[1] || t.ID.ToString() == arguments[1]) ?? throw new ArgumentException("No state transition " + arguments[1] + ".");
					var state = store.Find(id.Type, id.ID).Latest.Properties.SearchForPropertyEx(39, true)?.TypedValue.GetLookupID();
					// The stub checks itself that the transition starts from the object's current
					// state and fails before checking anything out; an object with no state gives
					// null here, which never matches.
					if (state != transition.FromState) throw new ArgumentException($"The state transition \"{transition.Name}\" does not start from the object's state.");
					var move = new PropertyValue { PropertyDef = 99 };
					move.TypedValue.SetValue(MFDataType.MFDatatypeLookup, transition.ID);
					CheckIn(id, move);
					break;
				case "set":
					Need(arguments, 2);
					var parts = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
					CheckIn(Obj(parts[0]), Value(parts[1], parts.Length > 2 ? parts[2] : ""));
					break;
				case "call":
					var call = rest.Split(' ', 2);
					Console.WriteLine(user.ExtensionMethodOperations.ExecuteVaultExtensionMethod(Need(arguments, 1)[0], call.Length > 1 ? call[1] : ""));
					break;
				case "login":
					var account = store.LoginAccounts.FirstOrDefault(l => l.AccountName == Need(arguments, 1)[0]) ?? throw new ArgumentException("No login account " + arguments[0] + ".");
					// Switching accounts takes only a known account name, with no password or
					// authentication, unlike a login to the real server.
					user = store.Session(account.AccountName);
					Console.WriteLine($"Acting as {account.AccountName} ({account.FullName}, {account.EmailAddress}).");
					break;
				case "tasks":
					// The clock moves only for this call: the minutes are added to the current UTC
					// time handed to RunDueTasks, whereas the real server runs tasks as wall-clock
					// time reaches them.
					var now = DateTime.UtcNow.AddMinutes(arguments.Length > 0 ? double.Parse(arguments[0], CultureInfo.InvariantCulture) : 0);
					Console.WriteLine($"Ran {app.TaskManager.RunDueTasks(now)} due task(s) at {now:yyyy-MM-dd HH:mm} UTC.");
					foreach (var t in app.TaskManager.Tasks.Where(t => t.State == MFTaskState.MFTaskStateWaiting).OrderBy(t => t.ActivationTimeUtc))
						Console.WriteLine($"  waiting: {t.TaskType} at {t.ActivationTimeUtc:yyyy-MM-dd HH:mm} UTC");
					break;
				case "broadcast":
					var type = rest == "" ? VaultApplication.BroadcastTaskUpdateConfiguration : rest;
					var key = app.TaskManager.BroadcastProcessors.Keys.FirstOrDefault(k => k.TaskType == type);
					if (key.TaskType == null) throw new ArgumentException("No broadcast " + type + ". The broadcasts: " + string.Join(", ", app.TaskManager.BroadcastProcessors.Keys.Select(k => k.TaskType)));
					// The broadcast goes straight into this application's own task manager; no
					// other server sends it.
					app.TaskManager.ReceiveBroadcast(key.QueueId, key.TaskType);
					Console.WriteLine($"Received {key.TaskType} on {key.QueueId}.");
					break;
				case "show": Show(Obj(Need(arguments, 1)[0])); break;
				default: Console.WriteLine($"Unknown command \"{command}\". Type \"help\" for the commands."); break;
			}
		}

		static string[] Need(string[] a, int count) => a.Length >= count ? a : throw new ArgumentException("Missing arguments. Type \"help\" for the commands.");

		static RequestContext Context() => new RequestContext { Vault = user };

		/// <summary>A user's change: check out, set the value, check in; the vault runs the application's event handlers.</summary>
		static void CheckIn(ObjID id, PropertyValue value)
		{
			var checkedOut = user.ObjectOperations.CheckOut(id);
			try
			{
				user.ObjectPropertyOperations.SetProperty(checkedOut.ObjVer, value);
				var version = user.ObjectOperations.CheckIn(checkedOut.ObjVer);
				Console.WriteLine($"Checked in {version.ObjVer}. {State(user.ObjectOperations.GetObjectVersionAndProperties(version.ObjVer).Properties)}".Trim());
			}
			catch
			{
				user.ObjectOperations.UndoCheckout(checkedOut.ObjVer);
				throw;
			}
		}

		static void Show(ObjID id)
		{
			var data = user.ObjectOperations.GetObjectVersionAndProperties(new ObjVer { Type = id.Type, ID = id.ID });
			Console.WriteLine($"{TypeName(id.Type)} {data.ObjVer}{(data.VersionData.ObjectCheckedOut ? " checked out to " + data.VersionData.CheckedOutToUserName : "")}");
			foreach (var p in data.Properties)
				Console.WriteLine($"  {store.PropertyDefs.FirstOrDefault(d => d.ID == p.PropertyDef)?.Name ?? "Property"} ({p.PropertyDef}): {p.TypedValue.DisplayValue.Replace("\n", "\n    ")}");
			foreach (var f in data.VersionData.Files)
				Console.WriteLine($"  file {f.ID}: {f.GetNameForFileSystem()} (version {f.Version}, {f.LogicalSize} bytes, {f.ChangeTimeUtc:yyyy-MM-dd HH:mm:ss} UTC)");
		}

		/// <summary>Reads "ID" as a document and "type-ID" as an object of that type.</summary>
		static ObjID Obj(string text)
		{
			var n = text.Split('-').Select(int.Parse).ToArray();
			return n.Length == 1 ? new ObjID { Type = 0, ID = n[0] } : new ObjID { Type = n[0], ID = n[1] };
		}

		static string Ref(int type, int id) => type == 0 ? id.ToString() : type + "-" + id;
		static string TypeName(int type) => store.ObjectTypes.FirstOrDefault(t => t.ID == type)?.NameSingular ?? "Object";

		static string State(PropertyValues properties)
		{
			var state = properties.SearchForPropertyEx(39, true);
			return state == null ? "" : $"[{properties.SearchForPropertyEx(38, true)?.TypedValue.DisplayValue}: {state.TypedValue.DisplayValue}]";
		}

		/// <summary>A value typed as its property definition says: text, number, yes/no, time, or lookup IDs separated by commas.</summary>
		static PropertyValue Value(string property, string text)
		{
			var def = store.PropertyDefs.FirstOrDefault(d => d.Alias == property || d.ID.ToString() == property) ?? throw new ArgumentException("No property definition " + property + ".");
			var value = new PropertyValue { PropertyDef = def.ID };
			if (text == "")
			{
				value.TypedValue.SetValueToNULL(def.DataType);
				return value;
			}
			var lookups = new Lookups();
			if (def.DataType == MFDataType.MFDatatypeLookup || def.DataType == MFDataType.MFDatatypeMultiSelectLookup)
				foreach (var item in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
					lookups.Add(-1, new Lookup { ObjectType = def.ValueList, Item = int.Parse(item) });
			value.TypedValue.SetValue(def.DataType, def.DataType switch
			{
				MFDataType.MFDatatypeLookup => lookups.First(),
				MFDataType.MFDatatypeMultiSelectLookup => lookups,
				MFDataType.MFDatatypeInteger => int.Parse(text),
				MFDataType.MFDatatypeBoolean => bool.Parse(text),
				MFDataType.MFDatatypeTimestamp or MFDataType.MFDatatypeDate => DateTime.Parse(text, CultureInfo.InvariantCulture),
				_ => text
			});
			return value;
		}

		/// <summary>The vault definition: metadata as the vault names it, and objects with their property values and files.</summary>
		public static VaultStore LoadVault(string path)
		{
			var j = JObject.Parse(File.ReadAllText(path));
			var vault = new VaultStore { Name = (string)j["Name"] ?? "Sample Vault" };
			if (j["Guid"] != null) vault.Guid = Guid.Parse((string)j["Guid"]);
			foreach (var d in j["PropertyDefs"] ?? new JArray())
				if (!((string)d["DataType"]).StartsWith("MFDatatype")) d["DataType"] = "MFDatatype" + (string)d["DataType"];
			vault.PropertyDefs.AddRange(j["PropertyDefs"]?.ToObject<List<PropertyDef>>() ?? new List<PropertyDef>());
			vault.ObjectTypes.AddRange(j["ObjectTypes"]?.ToObject<List<ObjType>>() ?? new List<ObjType>());
			vault.ValueListItems.AddRange(j["ValueListItems"]?.ToObject<List<ValueListItem>>() ?? new List<ValueListItem>());
			vault.Classes.AddRange(j["Classes"]?.ToObject<List<ObjectClass>>() ?? new List<ObjectClass>());
			vault.Workflows.AddRange(j["Workflows"]?.ToObject<List<WorkflowAdmin>>() ?? new List<WorkflowAdmin>());
			vault.LoginAccounts.AddRange(j["LoginAccounts"]?.ToObject<List<LoginAccount>>() ?? new List<LoginAccount>());
			store = vault;
			string folder = Path.GetDirectoryName(Path.GetFullPath(path));
			foreach (var o in j["Objects"] ?? new JArray())
			{
				var values = new PropertyValues();
				foreach (var p in (JObject)o["Properties"])
					values.Add(-1, Value(p.Key, p.Value is JArray list ? string.Join(",", list) : (string)p.Value));
				vault.AddObject((int)o["Type"], values, o["Files"]?.Select(f => Path.Combine(folder, (string)f)).ToList());
			}
			return vault;
		}

		/// <summary>The dashboard's markup as text: blocks on lines of their own, buttons with their command.</summary>
		static string Readable(XElement e)
		{
			string inner = string.Concat(e.Nodes().Select(n => n is XElement c ? Readable(c) : n is XText t ? t.Value : ""));
			switch (e.Name.LocalName)
			{
				case "br": return "\n";
				case "button": return $"\n[{inner}]  (command {(string)e.Attribute("data-command")})\n";
				case "a": return inner + " <" + (string)e.Attribute("href") + ">";
				case "h1": case "h2": case "p": case "div": return "\n" + inner.Trim() + "\n";
				default: return inner;
			}
		}

		/// <summary>What the user sees of an error: the application's informational message, or the innermost one.</summary>
		static string UserMessage(Exception e)
		{
			for (var x = e; x != null; x = x.InnerException)
				if (x is InformationalException) return x.Message;
			while (e.InnerException != null) e = e.InnerException;
			return e.Message;
		}
	}
}
