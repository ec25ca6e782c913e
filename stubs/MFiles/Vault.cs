/*
 * Stand-in for the document-management server's vault (namespace MFilesAPI): one in-memory vault per
 * host process (VaultStore) seen through sessions (Vault), with metadata, objects with versions,
 * properties and files, check-out and check-in, searches, named values and login accounts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MFilesAPI
{
	public class StoredObject
	{
		public int Type { get; set; }
		public int ID { get; set; }
		public bool Deleted { get; set; }
		public List<ObjectVersionAndProperties> Versions { get; } = new List<ObjectVersionAndProperties>();
		public ObjectVersionAndProperties Pending { get; set; }
		public ObjectVersionAndProperties Latest => Versions.Last();
	}

	/// <summary>The vault's data, shared by every session of this host process.</summary>
	public class VaultStore
	{
		public static VaultStore Current { get; set; }
		public string Name { get; set; } = "Sample Vault";
		public Guid Guid { get; set; } = Guid.NewGuid();
		public int MetadataStructureVersion { get; set; } = 1;
		public MFilesVersion ServerVersion { get; set; } = new MFilesVersion { Major = 24, Minor = 2, Build = 13419 };
		public List<PropertyDef> PropertyDefs { get; } = new List<PropertyDef>();
		public List<ObjType> ObjectTypes { get; } = new List<ObjType>();
		public List<ValueListItem> ValueListItems { get; } = new List<ValueListItem>();
		public List<ObjectClass> Classes { get; } = new List<ObjectClass>();
		public List<WorkflowAdmin> Workflows { get; } = new List<WorkflowAdmin>();
		public List<LoginAccount> LoginAccounts { get; } = new List<LoginAccount>();
		public List<StoredObject> Objects { get; } = new List<StoredObject>();
		public Dictionary<string, NamedValues> NamedValues { get; } = new Dictionary<string, NamedValues>();
		public Dictionary<(int, int), byte[]> FileContents { get; } = new Dictionary<(int, int), byte[]>();
		public List<string> InstalledApplications { get; } = new List<string>();
		public List<(MFEventHandlerType Type, Action<Vault, ObjVer> Handler)> EventHandlers { get; } = new List<(MFEventHandlerType, Action<Vault, ObjVer>)>();
		public Dictionary<string, Func<Vault, string, string>> ExtensionMethods { get; } = new Dictionary<string, Func<Vault, string, string>>();
		private int nextFileId = 1;
		public object Sync { get; } = new object();

		public VaultStore() { Current = this; }

		public Vault Session(string accountName) => new Vault(this, accountName);

		public StoredObject Find(int type, int id) => Objects.FirstOrDefault(o => o.Type == type && o.ID == id)
			?? throw new InvalidOperationException($"Not found: object ({type}-{id}).");

		/// <summary>Adds a checked-in object at version 1 with the given files read from disk.</summary>
		public ObjVer AddObject(int type, PropertyValues properties, IEnumerable<string> filePaths)
		{
			int id = Objects.Where(o => o.Type == type).Select(o => o.ID).DefaultIfEmpty(0).Max() + 1;
			var objVer = new ObjVer { Type = type, ID = id, Version = 1 };
			var version = new ObjectVersionAndProperties { ObjVer = objVer, Properties = new PropertyValues(), VersionData = new ObjectVersion { ObjVer = objVer } };
			foreach (var p in properties) SetValue(version.Properties, p);
			foreach (var path in filePaths ?? Enumerable.Empty<string>()) AddFile(version, Path.GetFileNameWithoutExtension(path), Path.GetExtension(path).TrimStart('.'), path);
			var obj = new StoredObject { Type = type, ID = id };
			obj.Versions.Add(version);
			Objects.Add(obj);
			return objVer;
		}

		internal ObjectFile AddFile(ObjectVersionAndProperties version, string title, string extension, string sourcePath)
		{
			byte[] content = File.ReadAllBytes(sourcePath);
			var file = new ObjectFile { ID = nextFileId++, Version = 1, FileGUID = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", Title = title, Extension = extension, ChangeTimeUtc = DateTime.UtcNow, LogicalSize = content.Length };
			FileContents[(file.ID, file.Version)] = content;
			version.VersionData.Files.Add(-1, file);
			return file;
		}

		/// <summary>Stores a copy of the value, typed as its property definition says.</summary>
		internal void SetValue(PropertyValues properties, PropertyValue value)
		{
			var copy = value.Clone();
			var def = PropertyDefs.FirstOrDefault(d => d.ID == value.PropertyDef);
			if (def != null && copy.TypedValue.DataType != def.DataType)
			{
				object v = copy.TypedValue.Value;
				if (def.DataType == MFDataType.MFDatatypeTimestamp && v is string s) v = DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
				if (def.DataType == MFDataType.MFDatatypeInteger && v is string i) v = int.Parse(i);
				if (def.DataType == MFDataType.MFDatatypeBoolean && v is string b) v = bool.Parse(b);
				copy.TypedValue.SetValue(def.DataType, v);
			}
			properties.Set(copy);
		}

		/// <summary>The display text of a lookup: a workflow, a state, a state transition, a class, an object's title or a value-list item.</summary>
		internal string DisplayName(int propertyDef, int item)
		{
			if (propertyDef == 38) return Workflows.FirstOrDefault(w => w.ID == item)?.Name;
			if (propertyDef == 39) return Workflows.SelectMany(w => w.States).FirstOrDefault(s => s.ID == item)?.Name;
			if (propertyDef == 99) return Workflows.SelectMany(w => w.StateTransitions).FirstOrDefault(s => s.ID == item)?.Name;
			if (propertyDef == 100) return Classes.FirstOrDefault(c => c.ID == item)?.Name;
			int valueList = PropertyDefs.FirstOrDefault(d => d.ID == propertyDef)?.ValueList ?? -1;
			var obj = Objects.FirstOrDefault(o => o.Type == valueList && o.ID == item);
			if (obj != null) return obj.Latest.Properties.SearchForPropertyEx(0, true)?.TypedValue.DisplayValue;
			return ValueListItems.FirstOrDefault(v => v.ValueListID == valueList && v.ID == item)?.Name;
		}
	}

	/// <summary>One session on the vault, as a user or as the server.</summary>
	public class Vault
	{
		public VaultStore Store { get; }
		public string Name => Store.Name;
		public SessionInfo SessionInfo { get; }
		public ObjectOperations ObjectOperations { get; }
		public ObjectPropertyOperations ObjectPropertyOperations { get; }
		public ObjectFileOperations ObjectFileOperations { get; }
		public ObjectSearchOperations ObjectSearchOperations { get; }
		public PropertyDefOperations PropertyDefOperations { get; }
		public ClassOperations ClassOperations { get; }
		public WorkflowOperations WorkflowOperations { get; }
		public ValueListOperations ValueListOperations { get; }
		public ValueListItemOperations ValueListItemOperations { get; }
		public ObjectTypeOperations ObjectTypeOperations { get; }
		public NamedValueStorageOperations NamedValueStorageOperations { get; }
		public LoginAccountOperations LoginAccountOperations { get; }
		public CustomApplicationManagementOperations CustomApplicationManagementOperations { get; }
		public VaultExtensionMethodOperations ExtensionMethodOperations { get; }

		public Vault(VaultStore store, string accountName)
		{
			Store = store;
			var license = store.LoginAccounts.FirstOrDefault(a => string.Equals(a.AccountName, accountName, StringComparison.OrdinalIgnoreCase))?.LicenseType ?? MFLicenseType.MFLicenseTypeNamedUserLicense;
			SessionInfo = new SessionInfo { AccountName = accountName, LicenseAllowsModifications = license == MFLicenseType.MFLicenseTypeNamedUserLicense || license == MFLicenseType.MFLicenseTypeConcurrentUserLicense };
			ObjectOperations = new ObjectOperations(this);
			ObjectPropertyOperations = new ObjectPropertyOperations(this);
			ObjectFileOperations = new ObjectFileOperations(this);
			ObjectSearchOperations = new ObjectSearchOperations(this);
			PropertyDefOperations = new PropertyDefOperations(store);
			ClassOperations = new ClassOperations(store);
			WorkflowOperations = new WorkflowOperations(store);
			ValueListOperations = new ValueListOperations(store);
			ValueListItemOperations = new ValueListItemOperations(store);
			ObjectTypeOperations = new ObjectTypeOperations(store);
			NamedValueStorageOperations = new NamedValueStorageOperations(store);
			LoginAccountOperations = new LoginAccountOperations(store);
			CustomApplicationManagementOperations = new CustomApplicationManagementOperations(store);
			ExtensionMethodOperations = new VaultExtensionMethodOperations(this);
		}

		public string GetGUID() => "{" + Store.Guid.ToString().ToUpperInvariant() + "}";
		public int GetMetadataStructureVersionID() => Store.MetadataStructureVersion;
		/// <summary>
		/// Gives whatever version the store holds, a fixed default unless it is set, rather than
		/// the version of a running server as the real call reports.
		/// </summary>
		public MFilesVersion GetServerVersionOfVault() => Store.ServerVersion;

		/// <summary>The stored version an ObjVer names: its own version, or the latest checked-in one for -1.</summary>
		internal ObjectVersionAndProperties Resolve(ObjVer objVer)
		{
			var obj = Store.Find(objVer.Type, objVer.ID);
			if (objVer.Version == -1) return obj.Latest;
			if (obj.Pending != null && obj.Pending.ObjVer.Version == objVer.Version) return obj.Pending;
			return obj.Versions.FirstOrDefault(v => v.ObjVer.Version == objVer.Version)
				?? throw new InvalidOperationException($"Not found: object version {objVer}.");
		}

		internal ObjectVersionAndProperties Writable(ObjVer objVer)
		{
			var obj = Store.Find(objVer.Type, objVer.ID);
			if (obj.Pending == null || obj.Pending.ObjVer.Version != objVer.Version)
				throw new InvalidOperationException($"The object version {objVer} is not checked out.");
			return obj.Pending;
		}

		/// <summary>A copy of a stored version for a caller, its lookups carrying their display names.</summary>
		internal ObjectVersionAndProperties Copy(ObjectVersionAndProperties stored)
		{
			var properties = stored.Properties.Clone();
			foreach (var p in properties)
				foreach (var l in p.TypedValue.Value as Lookups ?? (p.TypedValue.Value is Lookup single ? new[] { single } : Enumerable.Empty<Lookup>()))
				{
					l.ObjectType = Store.PropertyDefs.FirstOrDefault(d => d.ID == p.PropertyDef)?.ValueList ?? l.ObjectType;
					l.DisplayValue = Store.DisplayName(p.PropertyDef, l.Item) ?? l.Item.ToString();
				}
			var files = new ObjectFiles();
			foreach (var f in stored.VersionData.Files) files.Add(-1, new ObjectFile { ID = f.ID, Version = f.Version, FileGUID = f.FileGUID, Title = f.Title, Extension = f.Extension, ChangeTimeUtc = f.ChangeTimeUtc, LogicalSize = f.LogicalSize });
			var data = stored.VersionData;
			var objVer = new ObjVer { Type = stored.ObjVer.Type, ID = stored.ObjVer.ID, Version = stored.ObjVer.Version };
			return new ObjectVersionAndProperties
			{
				ObjVer = objVer,
				Properties = properties,
				Vault = this,
				VersionData = new ObjectVersion { ObjVer = objVer, Files = files, ObjectCheckedOut = data.ObjectCheckedOut, CheckedOutToUserName = data.CheckedOutToUserName }
			};
		}
	}

	public class ObjectOperations
	{
		private readonly Vault vault;
		public ObjectOperations(Vault vault) { this.vault = vault; }

		/// <summary>
		/// The updateFromServer flag is ignored and every call reads the in-memory store, whereas
		/// the server API uses it to decide whether data held on the client is refreshed from the
		/// server.
		/// </summary>
		public ObjectVersionAndProperties GetObjectVersionAndProperties(ObjVer objVer, bool updateFromServer = false)
		{
			lock (vault.Store.Sync) return vault.Copy(vault.Resolve(objVer));
		}

		/// <summary>
		/// The allowCheckedOut and allowNotAccessible flags are ignored here, and allowMissing only
		/// swallows the not-found error from the lookup. The stub knows no access rights at all,
		/// unlike the server, which applies these flags to checked-out objects and to objects the
		/// user may not see.
		/// </summary>
		public List<ObjectVersionAndProperties> GetObjectVersionAndPropertiesOfMultipleObjects(ObjVers objVers, bool latestVersion, bool allowCheckedOut, bool allowMissing, bool allowNotAccessible)
		{
			var result = new List<ObjectVersionAndProperties>();
			foreach (ObjVer objVer in objVers)
			{
				var target = latestVersion ? new ObjVer { Type = objVer.Type, ID = objVer.ID } : objVer;
				try { result.Add(GetObjectVersionAndProperties(target)); }
				catch (InvalidOperationException) when (allowMissing) { }
			}
			return result;
		}

		public bool IsObjectCheckedOut(ObjID objID, bool updateFromServer) { lock (vault.Store.Sync) return vault.Store.Find(objID.Type, objID.ID).Pending != null; }

		public ObjVer GetLatestObjVer(ObjID objID, bool allowCheckedOut, bool updateFromServer = false)
		{
			lock (vault.Store.Sync)
			{
				var obj = vault.Store.Find(objID.Type, objID.ID);
				var v = allowCheckedOut && obj.Pending != null ? obj.Pending : obj.Latest;
				return new ObjVer { Type = obj.Type, ID = obj.ID, Version = v.ObjVer.Version };
			}
		}

		/// <summary>Starts a new version as a copy of the latest one; the state transition of the copy is cleared.</summary>
		public ObjectVersion CheckOut(ObjID objID)
		{
			lock (vault.Store.Sync)
			{
				var obj = vault.Store.Find(objID.Type, objID.ID);
				if (obj.Pending != null) throw new InvalidOperationException($"The object ({obj.Type}-{obj.ID}) is already checked out to {obj.Pending.VersionData.CheckedOutToUserName}.");
				var latest = obj.Latest;
				var objVer = new ObjVer { Type = obj.Type, ID = obj.ID, Version = latest.ObjVer.Version + 1 };
				var properties = latest.Properties.Clone();
				int transition = properties.IndexOf(99);
				if (transition != -1) properties.Remove(transition);
				var files = new ObjectFiles();
				foreach (var f in latest.VersionData.Files) files.Add(-1, new ObjectFile { ID = f.ID, Version = f.Version, FileGUID = f.FileGUID, Title = f.Title, Extension = f.Extension, ChangeTimeUtc = f.ChangeTimeUtc, LogicalSize = f.LogicalSize });
				obj.Pending = new ObjectVersionAndProperties { ObjVer = objVer, Properties = properties, VersionData = new ObjectVersion { ObjVer = objVer, Files = files, ObjectCheckedOut = true, CheckedOutToUserName = vault.SessionInfo.AccountName } };
				return vault.Copy(obj.Pending).VersionData;
			}
		}

		/// <summary>
		/// A state transition moves the workflow state to its target first; then the event handlers run,
		/// and one that throws leaves the object checked out and the error goes to the caller.
		/// </summary>
		public ObjectVersion CheckIn(ObjVer objVer)
		{
			StoredObject obj;
			lock (vault.Store.Sync)
			{
				obj = vault.Store.Find(objVer.Type, objVer.ID);
				var pending = vault.Writable(objVer);
				int transitionId = pending.Properties.SearchForPropertyEx(99, true)?.TypedValue.GetLookupID() ?? -1;
				var transition = vault.Store.Workflows.SelectMany(w => w.StateTransitions.Select(t => (w, t))).FirstOrDefault(x => x.t.ID == transitionId);
				if (transition.t != null)
				{
					vault.Store.SetValue(pending.Properties, new PropertyValue { PropertyDef = 38, TypedValue = Typed(MFDataType.MFDatatypeLookup, transition.w.ID) });
					vault.Store.SetValue(pending.Properties, new PropertyValue { PropertyDef = 39, TypedValue = Typed(MFDataType.MFDatatypeLookup, transition.t.ToState) });
				}
			}
			// Only the two before-check-in event types run here, the plain one first and the
			// finalize one after. Handlers registered for any other type, such as those after
			// check-in or on setting properties, are never called by this stub, while the server
			// raises those events as well.
			foreach (var handler in vault.Store.EventHandlers.Where(h => h.Type == MFEventHandlerType.MFEventHandlerBeforeCheckInChanges).Concat(vault.Store.EventHandlers.Where(h => h.Type == MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize)).ToList())
				handler.Handler(vault, objVer);
			lock (vault.Store.Sync)
			{
				var pending = vault.Writable(objVer);
				pending.VersionData.ObjectCheckedOut = false;
				pending.VersionData.CheckedOutToUserName = "";
				obj.Versions.Add(pending);
				obj.Pending = null;
				return vault.Copy(pending).VersionData;
			}
		}

		public void UndoCheckout(ObjVer objVer)
		{
			lock (vault.Store.Sync)
			{
				vault.Writable(objVer);
				vault.Store.Find(objVer.Type, objVer.ID).Pending = null;
			}
		}

		private static TypedValue Typed(MFDataType type, object value) { var v = new TypedValue(); v.SetValue(type, value); return v; }
	}

	public class ObjectPropertyOperations
	{
		private readonly Vault vault;
		public ObjectPropertyOperations(Vault vault) { this.vault = vault; }

		public PropertyValues GetProperties(ObjVer objVer, bool updateFromServer = true) => vault.ObjectOperations.GetObjectVersionAndProperties(objVer).Properties;
		public PropertyValue GetProperty(ObjVer objVer, int propertyDef) => GetProperties(objVer).SearchForProperty(propertyDef);

		public ObjectVersionAndProperties SetProperty(ObjVer objVer, PropertyValue value)
		{
			lock (vault.Store.Sync)
			{
				var pending = vault.Writable(objVer);
				vault.Store.SetValue(pending.Properties, value);
				return vault.Copy(pending);
			}
		}

		public ObjectVersionAndProperties SetProperties(ObjVer objVer, PropertyValues values)
		{
			lock (vault.Store.Sync)
			{
				var pending = vault.Writable(objVer);
				foreach (var value in values) vault.Store.SetValue(pending.Properties, value);
				return vault.Copy(pending);
			}
		}

		/// <summary>
		/// Only the workflow is filled in, taken from the version's workflow property or left
		/// empty. The server's call also reports the state and other workflow details of the
		/// version.
		/// </summary>
		public ObjectVersionWorkflowState GetWorkflowState(ObjVer objVer, bool updateFromServer = false)
		{
			var properties = GetProperties(objVer);
			return new ObjectVersionWorkflowState
			{
				Workflow = properties.SearchForPropertyEx(38, true) ?? new PropertyValue { PropertyDef = 38 }
			};
		}
	}

	public class ObjectFileOperations
	{
		private readonly Vault vault;
		public ObjectFileOperations(Vault vault) { this.vault = vault; }

		public ObjectFiles GetFiles(ObjVer objVer) => vault.ObjectOperations.GetObjectVersionAndProperties(objVer).VersionData.Files;
		public ObjectFiles GetFilesForModificationInEventHandler(ObjVer objVer) { lock (vault.Store.Sync) return vault.Copy(vault.Writable(objVer)).VersionData.Files; }

		public void DownloadFile(int fileID, int fileVersion, string targetPath)
		{
			byte[] content;
			lock (vault.Store.Sync)
			{
				if (!vault.Store.FileContents.TryGetValue((fileID, fileVersion), out content))
					throw new InvalidOperationException($"Not found: file {fileID} version {fileVersion}.");
			}
			File.WriteAllBytes(targetPath, content);
		}

		/// <summary>Writes new content over a file of a checked-out version, giving the file a new version.</summary>
		public void UploadFile(int fileID, int fileVersion, string sourcePath)
		{
			lock (vault.Store.Sync)
			{
				var file = vault.Store.Objects.Where(o => o.Pending != null).SelectMany(o => o.Pending.VersionData.Files).FirstOrDefault(f => f.ID == fileID && f.Version == fileVersion)
					?? throw new InvalidOperationException($"The file {fileID} version {fileVersion} is not in a checked-out object.");
				byte[] content = File.ReadAllBytes(sourcePath);
				file.Version = vault.Store.FileContents.Keys.Where(k => k.Item1 == fileID).Max(k => k.Item2) + 1;
				file.ChangeTimeUtc = DateTime.UtcNow;
				file.LogicalSize = content.Length;
				vault.Store.FileContents[(file.ID, file.Version)] = content;
			}
		}

		public ObjectVersion AddFile(ObjVer objVer, string title, string extension, string sourcePath)
		{
			lock (vault.Store.Sync)
			{
				var pending = vault.Writable(objVer);
				vault.Store.AddFile(pending, title, extension, sourcePath);
				return vault.Copy(pending).VersionData;
			}
		}
	}

	public class ObjectSearchOperations
	{
		private readonly Vault vault;
		public ObjectSearchOperations(Vault vault) { this.vault = vault; }

		public ObjectSearchResults SearchForObjectsByCondition(SearchCondition condition, bool sortResults)
		{
			var conditions = new SearchConditions();
			conditions.Add(-1, condition);
			return SearchForObjectsByConditionsEx(conditions, MFSearchFlags.MFSearchFlagNone, sortResults, 0, 0);
		}

		/// <summary>Matches the latest checked-in version of each object; a positive maxResults limits the results and sets MoreResults.</summary>
		public ObjectSearchResults SearchForObjectsByConditionsEx(SearchConditions conditions, MFSearchFlags flags, bool sortResults, int maxResults, int timeout)
		{
			var results = new ObjectSearchResults();
			lock (vault.Store.Sync)
			{
				var found = vault.Store.Objects.Where(o => conditions.All(c => Matches(o, c))).OrderBy(o => o.Type).ThenBy(o => o.ID).ToList();
				foreach (var obj in maxResults > 0 ? found.Take(maxResults) : found) results.Add(-1, vault.Copy(obj.Latest).VersionData);
				results.MoreResults = maxResults > 0 && found.Count > maxResults;
			}
			return results;
		}

		private static bool Matches(StoredObject obj, SearchCondition condition)
		{
			var expression = condition.Expression;
			object wanted = condition.TypedValue.Value;
			if (expression.DataObjectIDSegmentSegmentSize > 0) return obj.ID / expression.DataObjectIDSegmentSegmentSize == (int)wanted;
			if (expression.DataStatusValueType != null)
			{
				switch (expression.DataStatusValueType.Value)
				{
					case MFStatusType.MFStatusTypeDeleted: return Compare(obj.Deleted, wanted, condition.ConditionType);
					case MFStatusType.MFStatusTypeObjectTypeID: return condition.TypedValue.GetValueAsLookups().Any(l => l.Item == obj.Type);
					case MFStatusType.MFStatusTypeObjectID: return Compare(obj.ID, wanted, condition.ConditionType);
					case MFStatusType.MFStatusTypeDisplayID: return Compare(obj.ID.ToString(), wanted, condition.ConditionType);
				}
			}
			if (expression.DataFileValueType != null)
			{
				string pattern = "^" + System.Text.RegularExpressions.Regex.Escape((string)wanted).Replace("\\*", ".*").Replace("\\?", ".") + "$";
				return obj.Latest.VersionData.Files.Any(f => System.Text.RegularExpressions.Regex.IsMatch(f.GetNameForFileSystem(), pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
			}
			var value = obj.Latest.Properties.SearchForPropertyEx(expression.DataPropertyValuePropertyDef, true)?.TypedValue;
			if (value != null && (value.DataType == MFDataType.MFDatatypeLookup || value.DataType == MFDataType.MFDatatypeMultiSelectLookup))
			{
				var items = value.GetValueAsLookups().Select(l => l.Item).ToList();
				bool any = condition.TypedValue.GetValueAsLookups().Any(l => items.Contains(l.Item));
				return condition.ConditionType == MFConditionType.MFConditionTypeNotEqual ? !any : any;
			}
			object actual = value == null || value.IsNULL() ? (wanted is string ? "" : null) : value.Value;
			return Compare(actual, wanted, condition.ConditionType);
		}

		/// <summary>
		/// Condition types other than not-equal, contains and greater-than-or-equal all compare for
		/// equality here. So a less-than or starts-with condition matches only equal values, unlike
		/// the server, which applies each condition type as named.
		/// </summary>
		private static bool Compare(object actual, object wanted, MFConditionType type)
		{
			if (actual is string a && wanted is string w)
			{
				switch (type)
				{
					case MFConditionType.MFConditionTypeNotEqual: return !string.Equals(a, w, StringComparison.OrdinalIgnoreCase);
					case MFConditionType.MFConditionTypeContains: return a.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
					case MFConditionType.MFConditionTypeGreaterThanOrEqual: return string.Compare(a, w, StringComparison.OrdinalIgnoreCase) >= 0;
					default: return string.Equals(a, w, StringComparison.OrdinalIgnoreCase);
				}
			}
			int order = Comparer<object>.Default.Compare(actual, wanted);
			switch (type)
			{
				case MFConditionType.MFConditionTypeNotEqual: return order != 0;
				case MFConditionType.MFConditionTypeGreaterThanOrEqual: return actual != null && order >= 0;
				default: return Equals(actual, wanted);
			}
		}
	}

	public class PropertyDefOperations
	{
		private readonly VaultStore store;
		public PropertyDefOperations(VaultStore store) { this.store = store; }
		/// <summary>
		/// A missing ID throws InvalidOperationException here, as do the other not-found cases of
		/// this stub. The real API reports such errors as a COM exception, so a catch written for
		/// one type does not catch the other.
		/// </summary>
		public PropertyDef GetPropertyDef(int id) => store.PropertyDefs.FirstOrDefault(d => d.ID == id) ?? throw new InvalidOperationException($"Not found: property definition {id}.");
	}

	public class ClassOperations
	{
		private readonly VaultStore store;
		public ClassOperations(VaultStore store) { this.store = store; }
		public ObjectClass GetObjectClass(int id) => store.Classes.FirstOrDefault(c => c.ID == id) ?? throw new InvalidOperationException($"Not found: class {id}.");
	}

	public class WorkflowOperations
	{
		private readonly VaultStore store;
		public WorkflowOperations(VaultStore store) { this.store = store; }
		public WorkflowAdmin GetWorkflowAdmin(int id) => store.Workflows.FirstOrDefault(w => w.ID == id) ?? throw new InvalidOperationException($"Not found: workflow {id}.");
	}

	public class ValueListOperations
	{
		private readonly VaultStore store;
		public ValueListOperations(VaultStore store) { this.store = store; }
		public int GetValueListIDByAlias(string alias) => store.ObjectTypes.FirstOrDefault(t => t.Alias == alias)?.ID ?? -1;

		public ObjTypeAdmin AddValueListAdmin(ObjTypeAdmin admin)
		{
			lock (store.Sync)
			{
				var type = new ObjType { ID = store.ObjectTypes.Select(t => t.ID).DefaultIfEmpty(100).Max() + 1, NameSingular = admin.ObjectType.NameSingular, NamePlural = admin.ObjectType.NamePlural, RealObjectType = admin.ObjectType.RealObjectType, Alias = admin.SemanticAliases.Value };
				store.ObjectTypes.Add(type);
				store.MetadataStructureVersion++;
				return new ObjTypeAdmin { ObjectType = type, SemanticAliases = new SemanticAliases { Value = type.Alias } };
			}
		}
	}

	public class ValueListItemOperations
	{
		private readonly VaultStore store;
		public ValueListItemOperations(VaultStore store) { this.store = store; }
		public ValueListItem AddValueListItem(int valueList, ValueListItem item, bool administrativeOperation = false)
		{
			lock (store.Sync)
			{
				if (store.ValueListItems.Any(v => v.ValueListID == valueList && v.ID == item.ID)) throw new InvalidOperationException($"Already exists: item {item.ID} in value list {valueList}.");
				var added = new ValueListItem { ID = item.ID, Name = item.Name, ValueListID = valueList };
				store.ValueListItems.Add(added);
				return added;
			}
		}
	}

	public class ObjectTypeOperations
	{
		private readonly VaultStore store;
		public ObjectTypeOperations(VaultStore store) { this.store = store; }
		public List<ObjType> GetObjectTypes() => store.ObjectTypes.Where(t => t.RealObjectType).ToList();
	}

	public class NamedValueStorageOperations
	{
		private readonly VaultStore store;
		public NamedValueStorageOperations(VaultStore store) { this.store = store; }
		public NamedValues GetNamedValues(MFNamedValueType type, string nameSpace) { lock (store.Sync) return store.NamedValues.TryGetValue(type + "/" + nameSpace, out var v) ? v.Clone() : new NamedValues(); }
		public void SetNamedValues(MFNamedValueType type, string nameSpace, NamedValues values) { lock (store.Sync) store.NamedValues[type + "/" + nameSpace] = values.Clone(); }
	}

	public class LoginAccountOperations
	{
		private readonly VaultStore store;
		public LoginAccountOperations(VaultStore store) { this.store = store; }
		public LoginAccount GetLoginAccount(string accountName) => store.LoginAccounts.FirstOrDefault(a => string.Equals(a.AccountName, accountName, StringComparison.OrdinalIgnoreCase))
			?? throw new InvalidOperationException($"Not found: login account {accountName}.");
	}

	public class CustomApplicationManagementOperations
	{
		private readonly VaultStore store;
		public CustomApplicationManagementOperations(VaultStore store) { this.store = store; }
		/// <summary>
		/// Only the file name is recorded and the package itself is never opened or read. The
		/// server's call installs the content of the application package into the vault.
		/// </summary>
		public void InstallCustomApplication(string path)
		{
			string name = Path.GetFileName(path);
			if (store.InstalledApplications.Contains(name)) throw new InvalidOperationException($"Already exists: application {name}.");
			store.InstalledApplications.Add(name);
		}
	}

	public class VaultExtensionMethodOperations
	{
		private readonly Vault vault;
		public VaultExtensionMethodOperations(Vault vault) { this.vault = vault; }
		public string ExecuteVaultExtensionMethod(string method, string input) =>
			vault.Store.ExtensionMethods.TryGetValue(method, out var run) ? run(vault, input) : throw new InvalidOperationException($"Not found: extension method {method}.");
	}

	/// <summary>An administrative connection to this process's server, that is, to its one vault.</summary>
	public class MFilesServerApplication
	{
		public LoginAccountOperations LoginAccountOperations { get; private set; }
		/// <summary>
		/// Every argument is ignored and no connection or login takes place; the result simply
		/// reaches the account list of this process's single store. The real call authenticates to
		/// the server at the given address with the given credentials.
		/// </summary>
		public void ConnectAdministrativeEx(object timeZone, MFAuthType authType, object userName, object password, object domain, object spn, string protocolSequence, string networkAddress, string endpoint, bool encryptedConnection, string localComputerName)
		{
			LoginAccountOperations = new LoginAccountOperations(VaultStore.Current ?? throw new InvalidOperationException("No server is running."));
		}
		public void Disconnect() { LoginAccountOperations = null; }
	}
	public class MFilesServerApplicationClass : MFilesServerApplication { }
}
