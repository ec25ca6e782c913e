/*
 * Small shared helpers: the verbose event-log switch, checks and reads of configured property
 * bindings, the text form of an object version for log lines, and the DocuSign API rate-limit
 * statuses.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;

namespace DocuSignVaultApp
{
	public static class Helper
	{
		/// <summary>
		/// Set from the debug setting when the application starts; it turns the verbose log on.
		/// </summary>
		public static bool debug = false;

		public static void ReportInfoToEventLog(string message)
		{
			if (debug)
			{
				SysUtils.ReportInfoToEventLog(message);
			}
		}

		/// <summary>
		/// True when the binding is set and resolved to a property definition of the vault; an
		/// unresolved binding has a negative ID.
		/// </summary>
		public static bool CheckPropertyValue(MFIdentifier property)
		{
			return property != null && property.ID >= 0;
		}

		/// <summary>
		/// The object's value of the bound property as text, or the fallback when the binding is
		/// unset, the object lacks the property or its value is empty.
		/// </summary>
		public static string GetValue(PropertyValues values, MFIdentifier property, string fallback)
		{
			if (!CheckPropertyValue(property))
			{
				return fallback;
			}
			PropertyValue value = values.GetProperty(property.ID);
			if (value == null || value.TypedValue.IsNULL())
			{
				return fallback;
			}
			string text = value.GetValueAsUnlocalizedText();
			return string.IsNullOrEmpty(text) ? fallback : text;
		}

		public static string ObjVerToString(ObjVer objVer)
		{
			return string.Format("Object (type {0}, ID {1}, version {2})", objVer.Type, objVer.ID, objVer.Version);
		}

		/// <summary>
		/// The query limit, the remaining queries and the next reset time, in that order.
		/// </summary>
		public static string[] ApiStatuses(string limit, string remaining, string reset)
		{
			return new string[] { limit, remaining, reset };
		}
	}
}
