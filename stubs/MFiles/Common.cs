/*
 * Stand-in for the application framework's common part (namespace MFiles.VAF.Common): event-log
 * writing, the event handler environment, ObjVerEx, property-value helpers and the attributes that
 * mark event handlers and vault extension methods.
 */
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MFiles.VAF.Common
{
	/// <summary>Event-log lines go to standard error with their level, where a person running the host reads them.</summary>
	public static class SysUtils
	{
		public static System.IO.TextWriter Log { get; set; } = Console.Error;

		/// <summary>
		/// Unlike the framework, which writes entries to the Windows event log, this stub only
		/// prints one line per entry with its type in brackets, so no event source or log has to
		/// exist.
		/// </summary>
		public static void ReportToEventLog(string message, EventLogEntryType type)
		{
			lock (Log) Log.WriteLine($"[{type}] {message}");
		}
		public static void ReportInfoToEventLog(string message) => ReportToEventLog(message, EventLogEntryType.Information);
		public static void ReportErrorToEventLog(string message) => ReportToEventLog(message, EventLogEntryType.Error);
		public static void ReportErrorToEventLog(string message, string details) => ReportErrorToEventLog(message.EndsWith("\n") ? message + details : message + ": " + details);
		/// <summary>The message, then the exception and each inner one.</summary>
		public static void ReportErrorToEventLog(string message, Exception e)
		{
			for (; e != null; e = e.InnerException) message += "\n" + e.GetType().Name + ": " + e.Message;
			ReportErrorToEventLog(message);
		}
		public static void ReportErrorToEventLog(Exception e) => ReportErrorToEventLog(e.Message);
		public static void ReportErrorMessageToEventLog(string message, Exception e) => ReportErrorToEventLog(message, e);
	}

	public static class MFUtils
	{
		public static bool IsMFilesAlreadyExistsError(Exception e) => e.Message.StartsWith("Already exists");
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class EventHandlerAttribute : Attribute
	{
		public MFEventHandlerType Type { get; }
		public EventHandlerAttribute(MFEventHandlerType type) { Type = type; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class VaultExtensionMethodAttribute : Attribute
	{
		public string Name { get; }
		public MFVaultAccess RequiredVaultAccess { get; set; }
		public VaultExtensionMethodAttribute(string name) { Name = name; }
	}

	public class EventHandlerEnvironment
	{
		public Vault Vault { get; set; }
		public ObjVer ObjVer { get; set; }
		public string Input { get; set; }
		public SessionInfo CurrentUserSessionInfo => Vault.SessionInfo;
		public ObjVerEx ObjVerEx => ObjVer == null ? null : new ObjVerEx(Vault, ObjVer);
	}

	/// <summary>An object version with its properties, read once from the vault.</summary>
	public class ObjVerEx
	{
		public Vault Vault { get; }
		public ObjVer ObjVer { get; }
		public ObjID ObjID => ObjVer.ObjID;
		public PropertyValues Properties { get; }
		public string Title => Properties.SearchForPropertyEx(0, true)?.TypedValue.DisplayValue ?? "";
		public int Class => Properties.SearchForPropertyEx(100, true)?.TypedValue.GetLookupID() ?? -1;

		public ObjVerEx(Vault vault, ObjVer objVer)
		{
			var data = vault.ObjectOperations.GetObjectVersionAndProperties(objVer);
			Vault = vault;
			ObjVer = data.ObjVer;
			Properties = data.Properties;
		}
		public ObjVerEx(Vault vault, int type, int id, int version) : this(vault, new ObjVer { Type = type, ID = id, Version = version }) { }

		/// <summary>The version before this one, or null for the first version.</summary>
		public ObjVerEx PreviousVersion => ObjVer.Version <= 1 ? null : new ObjVerEx(Vault, ObjVer.Type, ObjVer.ID, ObjVer.Version - 1);
	}

	public static class PropertyValuesExtensionMethods
	{
		public static PropertyValue GetProperty(this PropertyValues values, int propertyDef) => values.SearchForPropertyEx(propertyDef, true);
		public static PropertyValue GetProperty(this PropertyValues values, MFiles.VAF.Configuration.MFIdentifier propertyDef) => values.GetProperty(propertyDef.ID);
		public static bool TryGetProperty(this PropertyValues values, int propertyDef, out PropertyValue value) => (value = values.GetProperty(propertyDef)) != null;
	}

	public static class ObjectVersionsExtensionMethods
	{
		public static List<ObjVerEx> ToObjVerExs(this IEnumerable<ObjectVersion> versions, Vault vault) => versions.Select(v => new ObjVerEx(vault, v.ObjVer)).ToList();
	}
}
