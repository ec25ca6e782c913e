/*
 * Stand-in for the document-management server's client API (namespace MFilesAPI): the value types,
 * collections and enumerations that the vault application uses. Only the members it calls, or that the stand-in vault itself reads, exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
	public enum MFDataType { MFDatatypeUninitialized = 0, MFDatatypeText = 1, MFDatatypeInteger = 2, MFDatatypeFloating = 3, MFDatatypeDate = 5, MFDatatypeTime = 6, MFDatatypeTimestamp = 7, MFDatatypeBoolean = 8, MFDatatypeLookup = 9, MFDatatypeMultiSelectLookup = 10, MFDatatypeMultiLineText = 13 }
	public enum MFBuiltInPropertyDef { MFBuiltInPropertyDefNameOrTitle = 0, MFBuiltInPropertyDefIsSingleFile = 22, MFBuiltInPropertyDefWorkflow = 38, MFBuiltInPropertyDefState = 39, MFBuiltInPropertyDefWorkflowState = 39, MFBuiltInPropertyDefStateTransition = 99, MFBuiltInPropertyDefClass = 100 }
	public enum MFBuiltInObjectType { MFBuiltInObjectTypeDocument = 0, MFBuiltInObjectTypeAssignment = 10 }
	public enum MFConditionType { MFConditionTypeEqual = 1, MFConditionTypeNotEqual = 2, MFConditionTypeGreaterThanOrEqual = 5, MFConditionTypeContains = 7, MFConditionTypeMatchesWildcardPattern = 16 }
	public enum MFStatusType { MFStatusTypeObjectID = 1, MFStatusTypeObjectTypeID = 6, MFStatusTypeDeleted = 5, MFStatusTypeDisplayID = 15 }
	public enum MFParentChildBehavior { MFParentChildBehaviorNone = 0 }
	public enum MFFileValueType { MFFileValueTypeFileExtension = 2 }
	[Flags] public enum MFSearchFlags { MFSearchFlagNone = 0, MFSearchFlagLookInAllVersions = 1, MFSearchFlagReturnLatestVisibleVersion = 2, MFSearchFlagDisableRelevancyRanking = 4 }
	public enum MFVaultAccess { MFVaultAccessNone = 0 }
	public enum MFAuthType { MFAuthTypeLoggedOnWindowsUser = 1 }
	public enum MFNamedValueType { MFConfigurationValue = 1, MFSystemAdminConfiguration = 2, MFAdminConfiguration = 3 }
	public enum MFApplicationLicenseStatus { MFApplicationLicenseStatusNotInstalled = 0, MFApplicationLicenseStatusValid = 1, MFApplicationLicenseStatusTrial = 2, MFApplicationLicenseStatusGracePeriod = 3, MFApplicationLicenseStatusInvalid = 4, MFApplicationLicenseStatusFormatError = 5, MFApplicationLicenseStatusStandaloneLicensed = 6 }
	public enum MFTaskState { MFTaskStateWaiting = 1, MFTaskStateInProgress = 2, MFTaskStateCompleted = 3, MFTaskStateCanceled = 5 }
	public enum MFTaskQueueProcessingBehavior { MFTaskQueueProcessingBehaviorSequential = 1, MFTaskQueueProcessingBehaviorConcurrent = 2, MFProcessingBehaviorSequential = 1, MFProcessingBehaviorConcurrent = 2 }
	public enum MFEventHandlerType { MFEventHandlerBeforeCheckInChanges = 1, MFEventHandlerBeforeCheckInChangesFinalize = 2 }
	public enum MFLicenseType { MFLicenseTypeNone = 0, MFLicenseTypeNamedUserLicense = 1, MFLicenseTypeConcurrentUserLicense = 2, MFLicenseTypeReadOnlyLicense = 3 }
	public enum MFAutomaticValueType { MFAutomaticValueTypeNone = 0, MFAutomaticValueTypeCalculatedWithPlaceholders = 1 }

	/// <summary>One 1-based, ordered collection; Add with index -1 appends.</summary>
	public class IndexedList<T> : IEnumerable<T>
	{
		protected readonly List<T> items = new List<T>();
		public int Count => items.Count;
		public T this[int index] { get => items[index - 1]; set => items[index - 1] = value; }
		public void Add(int index, T item) { if (index == -1) items.Add(item); else items.Insert(index - 1, item); }
		public void Remove(int index) { items.RemoveAt(index - 1); }
		public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
	}

	public class Lookup
	{
		public int ObjectType { get; set; }
		public int Item { get; set; }
		public int Version { get; set; } = -1;
		public string DisplayValue { get; set; }
		public Lookup Clone() => (Lookup)MemberwiseClone();
	}

	public class Lookups : IndexedList<Lookup>
	{
		public int GetLookupIndexByItem(int item) { int i = items.FindIndex(l => l.Item == item); return i < 0 ? -1 : i + 1; }
	}

	public class TypedValue
	{
		private object value;
		public MFDataType DataType { get; private set; } = MFDataType.MFDatatypeUninitialized;

		/// <summary>Setting a value without a type takes the type from the value, keeping a compatible one.</summary>
		public object Value
		{
			get => value;
			set
			{
				MFDataType type = value switch
				{
					null => DataType,
					string _ => DataType == MFDataType.MFDatatypeMultiLineText ? DataType : MFDataType.MFDatatypeText,
					int _ => MFDataType.MFDatatypeInteger,
					bool _ => MFDataType.MFDatatypeBoolean,
					double _ => MFDataType.MFDatatypeFloating,
					DateTime _ => DataType == MFDataType.MFDatatypeDate ? DataType : MFDataType.MFDatatypeTimestamp,
					Lookup _ => MFDataType.MFDatatypeLookup,
					Lookups _ => MFDataType.MFDatatypeMultiSelectLookup,
					_ => DataType
				};
				SetValue(type, value);
			}
		}

		public void SetValue(MFDataType type, object value)
		{
			DataType = type;
			switch (value)
			{
				case int id when type == MFDataType.MFDatatypeLookup:
					value = new Lookup { Item = id };
					break;
				case int[] ids:
					var lookups = new Lookups();
					foreach (int i in ids) lookups.Add(-1, new Lookup { Item = i });
					value = lookups;
					break;
				case Lookup l when type == MFDataType.MFDatatypeMultiSelectLookup:
					var single = new Lookups();
					single.Add(-1, l);
					value = single;
					break;
			}
			this.value = value;
		}

		public void SetValueToMultiSelectLookup(Lookups lookups) => SetValue(MFDataType.MFDatatypeMultiSelectLookup, lookups);
		public void SetValueToNULL(MFDataType type) => SetValue(type, null);

		public bool IsNULL() => value == null || (value is string s && s.Length == 0) || (value is Lookups l && l.Count == 0);

		public Lookup GetValueAsLookup() => value as Lookup ?? (value as Lookups)?.FirstOrDefault();
		/// <summary>A new collection on each call, as the server hands out.</summary>
		public Lookups GetValueAsLookups()
		{
			var result = new Lookups();
			foreach (var l in value as Lookups ?? (value is Lookup single ? new[] { single } : Enumerable.Empty<Lookup>())) result.Add(-1, l.Clone());
			return result;
		}
		public int GetLookupID() => GetValueAsLookup()?.Item ?? -1;

		/// <summary>
		/// A date shows here in a fixed year-month-day form, whereas the server formats a display
		/// value by its locale.
		/// </summary>
		public string DisplayValue => value switch
		{
			null => "",
			Lookup l => l.DisplayValue ?? l.Item.ToString(),
			Lookups ls => string.Join("; ", ls.Select(l => l.DisplayValue ?? l.Item.ToString())),
			DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss"),
			_ => value.ToString()
		};
		public string GetValueAsUnlocalizedText() => value is DateTime d ? d.ToString("o") : DisplayValue;

		public TypedValue Clone()
		{
			var copy = new TypedValue { DataType = DataType };
			copy.value = value switch
			{
				Lookup l => l.Clone(),
				Lookups ls => ls.Aggregate(new Lookups(), (acc, l) => { acc.Add(-1, l.Clone()); return acc; }),
				_ => value
			};
			return copy;
		}
	}

	public class PropertyValue
	{
		public int PropertyDef { get; set; }
		public TypedValue TypedValue { get; set; } = new TypedValue();
		public TypedValue Value { get => TypedValue; set => TypedValue = value; }
		public string GetValueAsUnlocalizedText() => TypedValue.GetValueAsUnlocalizedText();
		public PropertyValue Clone() => new PropertyValue { PropertyDef = PropertyDef, TypedValue = TypedValue.Clone() };
	}

	public class PropertyValues : IndexedList<PropertyValue>
	{
		public int IndexOf(int propertyDef) { int i = items.FindIndex(p => p.PropertyDef == propertyDef); return i < 0 ? -1 : i + 1; }
		/// <summary>
		/// A missing property throws KeyNotFoundException in this stub, where the real API raises a
		/// COM exception.
		/// </summary>
		public PropertyValue SearchForProperty(int propertyDef) => items.Find(p => p.PropertyDef == propertyDef) ?? throw new KeyNotFoundException("Property " + propertyDef + " not found.");
		/// <summary>The object's value of the property, empty or not; when it lacks the property, null or an error.</summary>
		public PropertyValue SearchForPropertyEx(int propertyDef, bool returnNullIfNotFound) => items.Find(p => p.PropertyDef == propertyDef) ?? (returnNullIfNotFound ? null : SearchForProperty(propertyDef));
		public bool Exists(int propertyDef) => IndexOf(propertyDef) != -1;
		/// <summary>Replaces the value of the same property or appends it.</summary>
		public void Set(PropertyValue value) { int i = IndexOf(value.PropertyDef); if (i == -1) Add(-1, value); else this[i] = value; }
		public PropertyValues Clone() { var copy = new PropertyValues(); foreach (var p in items) copy.Add(-1, p.Clone()); return copy; }
	}

	public class ObjID
	{
		public int Type { get; set; }
		public int ID { get; set; }
	}

	public class ObjVer
	{
		public int Type { get; set; }
		public int ID { get; set; }
		public int Version { get; set; } = -1;
		public ObjID ObjID => new ObjID { Type = Type, ID = ID };
		public override string ToString() => $"({Type}-{ID}-{Version})";
	}

	public class ObjVers : IndexedList<ObjVer> { }

	public class FileVer
	{
		public int ID { get; set; }
		public int Version { get; set; }
	}

	public class ObjectFile
	{
		public int ID { get; set; }
		public int Version { get; set; }
		public FileVer FileVer => new FileVer { ID = ID, Version = Version };
		public string FileGUID { get; set; }
		public string Title { get; set; }
		public string Extension { get; set; }
		public DateTime ChangeTimeUtc { get; set; }
		public long LogicalSize { get; set; }
		public string GetNameForFileSystem() => Title + "." + Extension;
	}

	public class ObjectFiles : IndexedList<ObjectFile> { }

	public class ObjectVersion
	{
		public ObjVer ObjVer { get; set; }
		public ObjectFiles Files { get; set; } = new ObjectFiles();
		public bool ObjectCheckedOut { get; set; }
		public string CheckedOutToUserName { get; set; } = "";
	}

	public class ObjectVersions : IndexedList<ObjectVersion>
	{
		public ObjVers GetAsObjVers() { var result = new ObjVers(); foreach (var v in items) result.Add(-1, v.ObjVer); return result; }
	}

	public class ObjectVersionAndProperties
	{
		public ObjVer ObjVer { get; set; }
		public ObjectVersion VersionData { get; set; }
		public PropertyValues Properties { get; set; }
		public Vault Vault { get; set; }
	}

	public class ObjectSearchResults : ObjectVersions
	{
		public bool MoreResults { get; set; }
		public ObjectVersions ObjectVersions => this;
		public ObjectVersions GetAsObjectVersions() => this;
	}

	public class ObjectVersionWorkflowState
	{
		public PropertyValue Workflow { get; set; }
	}

	public class Expression
	{
		public int DataPropertyValuePropertyDef { get; private set; } = -1;
		public MFStatusType? DataStatusValueType { get; private set; }
		public int DataObjectIDSegmentSegmentSize { get; private set; }
		public MFFileValueType? DataFileValueType { get; private set; }
		/// <summary>
		/// Only the property definition is kept: this stub ignores the parent-child behavior and
		/// the data function argument, unlike the API, which stores both in the expression.
		/// </summary>
		public void SetPropertyValueExpression(int propertyDef, MFParentChildBehavior behavior, object dataFunctionCall) => DataPropertyValuePropertyDef = propertyDef;
		/// <summary>
		/// The data function argument is ignored in this stub, unlike the API, which keeps it with
		/// the status type.
		/// </summary>
		public void SetStatusValueExpression(MFStatusType type, object dataFunctionCall) => DataStatusValueType = type;
		public void SetObjectIDSegmentExpression(int segmentSize) => DataObjectIDSegmentSegmentSize = segmentSize;
		public void SetFileValueExpression(MFFileValueType type) => DataFileValueType = type;
	}

	public class SearchCondition
	{
		public MFConditionType ConditionType { get; set; }
		public Expression Expression { get; set; } = new Expression();
		public TypedValue TypedValue { get; set; } = new TypedValue();
	}
	public class SearchConditionClass : SearchCondition { }
	public class SearchConditions : IndexedList<SearchCondition> { }

	public class NamedValues
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>();
		public object this[string name] { get => values[name]; set => values[name] = value; }
		public IEnumerable<string> Names => values.Keys;
		public NamedValues Clone() { var copy = new NamedValues(); foreach (var kv in values) copy[kv.Key] = kv.Value; return copy; }
	}

	public class PropertyDef
	{
		public int ID { get; set; }
		public string Name { get; set; }
		public string Alias { get; set; }
		public MFDataType DataType { get; set; }
		public MFAutomaticValueType AutomaticValueType { get; set; }
		public int ValueList { get; set; } = -1;
	}

	public class ObjectClass
	{
		public int ID { get; set; }
		public string Name { get; set; }
		public string Alias { get; set; }
		public int ObjectType { get; set; }
		public int NamePropertyDef { get; set; }
	}

	public class StateTransition
	{
		public int ID { get; set; }
		public string Name { get; set; }
		public string Alias { get; set; }
		public int FromState { get; set; }
		public int ToState { get; set; }
	}

	public class State
	{
		public int ID { get; set; }
		public string Name { get; set; }
		public string Alias { get; set; }
	}

	public class WorkflowAdmin
	{
		public int ID { get; set; }
		public string Name { get; set; }
		public string Alias { get; set; }
		public List<State> States { get; set; } = new List<State>();
		public List<StateTransition> StateTransitions { get; set; } = new List<StateTransition>();
	}

	public class SemanticAliases { public string Value { get; set; } = ""; }
	public class SemanticAliasesClass : SemanticAliases { }

	public class ObjType
	{
		public int ID { get; set; }
		public string NameSingular { get; set; }
		public string NamePlural { get; set; }
		public bool RealObjectType { get; set; }
		public string Alias { get; set; }
	}
	public class ObjTypeClass : ObjType { }

	public class ObjTypeAdmin
	{
		public ObjType ObjectType { get; set; }
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
	}
	public class ObjTypeAdminClass : ObjTypeAdmin { }

	public class ValueListItem
	{
		public int ID { get; set; }
		public string Name { get; set; }
		public int ValueListID { get; set; }
	}
	public class ValueListItemClass : ValueListItem { }

	public class LoginAccount
	{
		public string AccountName { get; set; }
		public string EmailAddress { get; set; }
		public string FullName { get; set; }
		public MFLicenseType LicenseType { get; set; } = MFLicenseType.MFLicenseTypeNamedUserLicense;
	}

	public class SessionInfo
	{
		public string AccountName { get; set; }
		public bool LicenseAllowsModifications { get; set; }
	}

	public class MFilesVersion : IComparable<MFilesVersion>
	{
		public int Major { get; set; }
		public int Minor { get; set; }
		public int Build { get; set; }
		public int CompareTo(MFilesVersion other) =>
			(Major, Minor, Build).CompareTo((other.Major, other.Minor, other.Build));
	}
	public class MFilesVersionClass : MFilesVersion { }
}
