/*
 * Stand-in for the application framework's configuration part (namespaces MFiles.VAF.Configuration.*):
 * the settings attributes, MFIdentifier with its resolution against the vault, validation findings,
 * licensing that decodes nothing, domain commands, client directives and dashboards rendered to text.
 */
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace MFiles.VAF.Configuration
{
	public class JsonConfEditorAttribute : Attribute
	{
		public string Label { get; set; }
		public string HelpText { get; set; }
		public bool IsRequired { get; set; }
		public object DefaultValue { get; set; }
		public string TypeEditor { get; set; }
		public string Options { get; set; }
	}

	public class TextEditorAttribute : Attribute
	{
		public string HelpText { get; set; }
		public bool IsRequired { get; set; }
	}

	public enum MFIdentifierKind { PropertyDef, State, Workflow, StateTransition, ObjType }

	public abstract class MFIdentifierAttribute : Attribute
	{
		public bool Required { get; set; }
		public bool AllowEmpty { get; set; }
		public string RefMember { get; set; }
		public abstract MFIdentifierKind Kind { get; }
	}
	public class MFPropertyDefAttribute : MFIdentifierAttribute { public MFDataType[] Datatypes { get; set; } public override MFIdentifierKind Kind => MFIdentifierKind.PropertyDef; }
	public class MFStateAttribute : MFIdentifierAttribute { public override MFIdentifierKind Kind => MFIdentifierKind.State; }
	public class MFWorkflowAttribute : MFIdentifierAttribute { public override MFIdentifierKind Kind => MFIdentifierKind.Workflow; }
	public class MFStateTransitionAttribute : MFIdentifierAttribute { public override MFIdentifierKind Kind => MFIdentifierKind.StateTransition; }
	public class MFObjTypeAttribute : MFIdentifierAttribute { public override MFIdentifierKind Kind => MFIdentifierKind.ObjType; }

	public class SecurityAttribute : Attribute
	{
		public enum UserLevel { SystemAdmin, SystematicAdministrator, VaultAdmin }
		public UserLevel ChangeBy { get; set; }
	}

	/// <summary>A vault element named by alias or by ID; the framework resolves it against the vault.</summary>
	[JsonConverter(typeof(MFIdentifierJsonConverter))]
	public class MFIdentifier
	{
		public string Alias { get; set; }
		public int ID { get; set; } = -1;
		public bool IsResolved => ID >= 0;
		public MFIdentifier(string aliasOrId)
		{
			if (int.TryParse(aliasOrId, out int id)) ID = id; else Alias = aliasOrId;
		}
		public MFIdentifier(int id) { ID = id; }
		public static implicit operator int(MFIdentifier identifier) => identifier.ID;
		public static implicit operator MFIdentifier(int id) => new MFIdentifier(id);
		public static implicit operator MFIdentifier(string aliasOrId) => new MFIdentifier(aliasOrId);
		public override string ToString() => string.IsNullOrEmpty(Alias) ? ID.ToString() : Alias;

		/// <summary>Finds the ID of the alias among the vault's elements of the kind; a numeric ID must exist.</summary>
		public void Resolve(VaultStore store, MFIdentifierKind kind)
		{
			IEnumerable<(int ID, string Alias)> all;
			switch (kind)
			{
				case MFIdentifierKind.State: all = store.Workflows.SelectMany(w => w.States).Select(s => (s.ID, s.Alias)); break;
				case MFIdentifierKind.Workflow: all = store.Workflows.Select(w => (w.ID, w.Alias)); break;
				case MFIdentifierKind.StateTransition: all = store.Workflows.SelectMany(w => w.StateTransitions).Select(s => (s.ID, s.Alias)); break;
				case MFIdentifierKind.ObjType: all = store.ObjectTypes.Select(t => (t.ID, t.Alias)); break;
				default: all = store.PropertyDefs.Select(d => (d.ID, d.Alias)); break;
			}
			var match = string.IsNullOrEmpty(Alias) ? all.Where(e => e.ID == ID).ToList() : all.Where(e => e.Alias == Alias).ToList();
			ID = match.Count == 1 ? match[0].ID : -1;
		}
	}

	public class MFIdentifierJsonConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType) => objectType == typeof(MFIdentifier);
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null) return null;
			if (reader.TokenType == JsonToken.StartObject)
			{
				var o = Newtonsoft.Json.Linq.JObject.Load(reader);
				return new MFIdentifier((string)(o["Alias"] ?? o["ID"]));
			}
			string text = Convert.ToString(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
			return string.IsNullOrEmpty(text) ? null : new MFIdentifier(text);
		}
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(value.ToString());
	}

	public class InformationalException : Exception
	{
		public InformationalException(string message) : base(message) { }
		public InformationalException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>The content of a licence. Nothing here decodes one, so it stays empty.</summary>
	[DataContract]
	public class LicenseContentBase
	{
		public bool IsEmpty { get; set; } = true;
		public string Description { get; set; }
		public string LicensedTo { get; set; }
		public List<string> Errors { get; } = new List<string>();
		public List<string> Infos { get; } = new List<string>();
		protected DateTime licenseExpireDateTime = DateTime.MinValue;
		protected DateTime maintenanceExpireDateTime = DateTime.MinValue;
		public string LicenseExpireDate => licenseExpireDateTime.ToString("yyyy-MM-dd");
		public string MaintenanceExpireDate => maintenanceExpireDateTime.ToString("yyyy-MM-dd");
		public string MFilesSerialNumber { get; set; }
		public List<string> Vaults { get; set; }
		public int NamedUsers { get; set; } = -1;
		public int ConcurrentUsers { get; set; } = -1;
		public int ReadOnlyUsers { get; set; } = -1;
	}

	/// <summary>Holds the keys a licence would be checked with; it decodes nothing, so no text is ever a valid licence.</summary>
	public class LicenseDecoder
	{
		public enum EncMode { DecodeAndPublicKey }
		public string MainKey { get; set; }
		public string AltKey { get; set; }
		public LicenseDecoder(EncMode mode) { }
		public string Decode(string licenseText) => throw new FormatException("The licence could not be decoded.");
	}

	public abstract class LicenseManagerBase
	{
		public LicenseDecoder Decoder { get; set; }
		public virtual MFApplicationLicenseStatus LicenseStatus { get; protected set; } = MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled;
		public abstract LicenseContentBase LicenseContent { get; }

		/// <summary>Stores the licence text in the vault and evaluates it.</summary>
		public virtual void Load(string licenseText, Vault vault, bool throwOnError)
		{
			var values = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "License");
			values["License"] = licenseText ?? "";
			vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "License", values);
			Evaluate(vault, throwOnError);
		}

		/// <summary>Reads the stored licence text and decodes it; without a decoder that works, it is never valid.</summary>
		public virtual void Evaluate(Vault vault, bool refresh)
		{
			var values = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "License");
			string text = values.Names.Contains("License") ? (string)values["License"] : "";
			try
			{
				LicenseStatus = MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled;
				if (text != "") (Decoder ?? throw new FormatException("No licence decoder.")).Decode(text);
			}
			catch (FormatException)
			{
				LicenseStatus = MFApplicationLicenseStatus.MFApplicationLicenseStatusFormatError;
			}
		}

		public override string ToString() => $"Licence status: {LicenseStatus}";
	}

	public class LicenseManagerBase<T> : LicenseManagerBase where T : LicenseContentBase, new()
	{
		public T Content { get; } = new T();
		public override LicenseContentBase LicenseContent => Content;
		public override string ToString() => base.ToString() + Environment.NewLine + Content;
	}
}

namespace MFiles.VAF.Configuration.AdminConfigurations
{
	public enum ValidationFindingType { Info, Warning, Error, Exception }

	public class ValidationFinding
	{
		public ValidationFindingType Type { get; }
		public string Reference { get; }
		public string Description { get; }
		public ValidationFinding(ValidationFindingType type, string reference, string description) { Type = type; Reference = reference; Description = description; }
		public override string ToString() => $"{Type}: {Reference}: {Description}";
	}

	public class ValidationResultForValidation
	{
		public List<ValidationFinding> Findings { get; } = new List<ValidationFinding>();
	}

	/// <summary>Who asks for a dashboard or runs a command.</summary>
	public interface IConfigurationRequestContext
	{
		Vault Vault { get; }
	}

	/// <summary>What a command hands back to the client: directives it is to carry out.</summary>
	public class ClientOperations
	{
		public List<object> Directives { get; } = new List<object>();
	}

	public class CustomDomainCommand
	{
		public string ID { get; set; }
		public Action<IConfigurationRequestContext, ClientOperations> Execute { get; set; }
	}
}

namespace MFiles.VAF.Configuration.Domain
{
	public class AuthenticationRequest
	{
		public string AccountIdentifier { get; set; }
		public string RepositoryId { get; set; }
		public string Name { get; set; }
		public string AssemblyName { get; set; }
		public bool IsDefault { get; set; }
		public bool IsScopeIndependent { get; set; }
		public Dictionary<string, string> Configuration { get; set; } = new Dictionary<string, string>();
	}
}

namespace MFiles.VAF.Configuration.Domain.ClientDirective
{
	/// <summary>Asks the client to run the authentication the options describe.</summary>
	public class AuthenticateUser
	{
		public List<MFiles.VAF.Configuration.Domain.AuthenticationRequest> AuthenticationOptions { get; } = new List<MFiles.VAF.Configuration.Domain.AuthenticationRequest>();
		public override string ToString() => "AuthenticateUser " + JsonConvert.SerializeObject(AuthenticationOptions, Newtonsoft.Json.Formatting.Indented);
	}
}

namespace MFiles.VAF.Configuration.Domain.ConfigurationStorage
{
	/// <summary>Keeps the configuration as JSON text in the vault's named-value storage.</summary>
	public class SecureConfigurationManager<T>
	{
		public string ApplicationId { get; }
		public string Key { get; }
		/// <summary>
		/// The user level and the resource manager are not kept, so nothing in this stub limits who
		/// may change the stored configuration text; the framework's manager uses the level to
		/// decide which administrators may change the configuration.
		/// </summary>
		public SecureConfigurationManager(string applicationId, string key, MFiles.VAF.Configuration.SecurityAttribute.UserLevel level, object resourceManager)
		{
			ApplicationId = applicationId;
			Key = key;
		}
		public string LoadText(Vault vault)
		{
			var values = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, ApplicationId);
			return values.Names.Contains(Key) ? (string)values[Key] : "{}";
		}
		public void Save(Vault vault, string json)
		{
			var values = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, ApplicationId);
			values[Key] = json;
			vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFConfigurationValue, ApplicationId, values);
		}
	}
}

namespace MFiles.VAF.Configuration.Domain.Dashboards
{
	public enum PanelBackground { Default, White }

	public abstract class DashboardContent
	{
		public abstract XmlNode Generate(XmlDocument xml);
	}

	public class StatusDashboard
	{
		public int RefreshInterval { get; set; }
		public bool ShowUserErrors { get; set; }
		public List<DashboardContent> Contents { get; } = new List<DashboardContent>();
	}

	public class DashboardPanel : DashboardContent
	{
		public string Title { get; set; }
		public PanelBackground Background { get; set; }
		public DashboardContent InnerContent { get; set; }
		public override XmlNode Generate(XmlDocument xml)
		{
			var panel = xml.CreateElement("div");
			panel.SetAttribute("class", "panel " + Background.ToString().ToLowerInvariant());
			if (Title != null) panel.AppendChild(xml.CreateElement("h2")).InnerText = Title;
			if (InnerContent != null) panel.AppendChild(InnerContent.Generate(xml));
			return panel;
		}
	}

	public class XmlContentGenerator
	{
		public Func<XmlDocument, XmlNode> Generator { get; }
		public XmlContentGenerator(Func<XmlDocument, XmlNode> generator) { Generator = generator; }
	}

	public class DashboardCustomContent : DashboardContent
	{
		private readonly string html;
		private readonly XmlContentGenerator generator;
		public DashboardCustomContent(string html) { this.html = html; }
		public DashboardCustomContent(XmlContentGenerator generator) { this.generator = generator; }
		public override XmlNode Generate(XmlDocument xml)
		{
			if (generator != null) return generator.Generator(xml);
			var fragment = xml.CreateDocumentFragment();
			fragment.InnerXml = html.Replace("&trade;", "&#8482;");
			return fragment;
		}
	}

	public class DashboardDomainCommand : DashboardContent
	{
		public string DomainCommandID { get; set; }
		public string Title { get; set; }
		public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
		public override XmlNode Generate(XmlDocument xml)
		{
			var button = xml.CreateElement("button");
			button.SetAttribute("data-command", DomainCommandID);
			foreach (var a in Attributes) button.SetAttribute(a.Key, a.Value);
			button.InnerText = Title;
			return button;
		}
	}

	public static class DashboardHelper
	{
		public static string ToXmlString(List<DashboardContent> contents, bool indent)
		{
			var xml = new XmlDocument();
			var root = xml.AppendChild(xml.CreateElement("dashboard"));
			foreach (var content in contents) root.AppendChild(content.Generate(xml));
			return indent ? System.Xml.Linq.XDocument.Parse(xml.OuterXml).ToString() : xml.OuterXml;
		}
	}
}
