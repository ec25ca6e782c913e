/*
 * Stand-in for the application framework's base classes (namespaces MFiles.VAF and MFiles.VAF.Core):
 * the start-up the host runs, the configuration kept in the vault as JSON and loaded into the
 * application's configuration class, attribute validation, configuration saves, and the dispatch of
 * event handlers, vault extension methods, task processors and broadcast processors.
 */
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain.ConfigurationStorage;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace MFiles.VAF
{
	public class ApplicationDefinition
	{
		public Guid Guid { get; set; }
		public string Name { get; set; }
		public string Version { get; set; }
	}

	/// <summary>The server this application instance runs on.</summary>
	public class VaultServerAttachment { }

	public abstract class VaultApplicationBase
	{
		private const BindingFlags AllMethods = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		public Vault PermanentVault { get; private set; }
		/// <summary>Settable, so that the application (or a test) places its own licence manager.</summary>
		public LicenseManagerBase License { get; set; } = new LicenseManagerBase<LicenseContentBase>();
		public string EventSourceIdentifier => GetType().Assembly.GetName().Name;
		public TaskManager TaskManager { get; protected set; }

		/// <summary>Read from appdef.xml beside the application's assembly.</summary>
		public ApplicationDefinition ApplicationDefinition
		{
			get
			{
				var path = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "appdef.xml");
				var root = XDocument.Load(path).Root;
				return new ApplicationDefinition { Guid = Guid.Parse((string)root.Element("guid")), Name = (string)root.Element("name"), Version = (string)root.Element("version") };
			}
		}

		/// <summary>The host's start-up of the application in the given vault.</summary>
		public virtual void StartOperations(Vault vault)
		{
			PermanentVault = vault;
			InitializeApplication(vault);
			StartApplication();
			InitializeTaskManager();
		}

		/// <summary>Registers the [EventHandler] and [VaultExtensionMethod] methods with the vault.</summary>
		protected virtual void InitializeApplication(Vault vault)
		{
			foreach (var method in GetType().GetMethods(AllMethods))
			{
				foreach (var handler in method.GetCustomAttributes<EventHandlerAttribute>())
					vault.Store.EventHandlers.Add((handler.Type, (session, objVer) => Invoke(method, new EventHandlerEnvironment { Vault = session, ObjVer = objVer })));
				var extension = method.GetCustomAttribute<VaultExtensionMethodAttribute>();
				if (extension != null)
					vault.Store.ExtensionMethods[extension.Name] = (session, input) => (string)Invoke(method, new EventHandlerEnvironment { Vault = session, Input = input });
			}
		}

		protected virtual void StartApplication() { }

		/// <summary>Creates the task manager with the task and broadcast processors.</summary>
		protected virtual void InitializeTaskManager()
		{
			TaskManager = new TaskManager();
			foreach (var method in GetType().GetMethods(AllMethods))
			{
				var processor = method.GetCustomAttribute<TaskProcessorAttribute>();
				if (processor == null) continue;
				var processors = processor is BroadcastProcessorAttribute ? TaskManager.BroadcastProcessors : TaskManager.Processors;
				processors[(processor.QueueId, processor.TaskType)] = job => Invoke(method, job);
			}
		}

		public virtual void SetApplicationLicense(string license) { License?.Load(license, PermanentVault, false); }
		public virtual void SetAuthenticationData(string authenticationData) { }

		/// <summary>Calls an application method and lets its own exception, not the reflection wrapper, reach the caller.</summary>
		private object Invoke(MethodInfo method, object argument)
		{
			try { return method.Invoke(this, new[] { argument }); }
			catch (TargetInvocationException e) when (e.InnerException != null)
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}
	}
}

namespace MFiles.VAF.Core
{
	public abstract class ConfigurableVaultApplicationBase<TConfiguration> : VaultApplicationBase where TConfiguration : class, new()
	{
		public TConfiguration Configuration { get; protected set; }
		protected SecureConfigurationManager<TConfiguration> ConfManager { get; private set; }

		protected virtual SecureConfigurationManager<TConfiguration> GetConfigurationManager() =>
			new SecureConfigurationManager<TConfiguration>(GetType().Name, "Config", SecurityAttribute.UserLevel.SystemAdmin, null);

		public override void StartOperations(Vault vault)
		{
			ConfManager = GetConfigurationManager();
			PopulateConfigurationObjects(vault);
			base.StartOperations(vault);
		}

		protected virtual void PopulateConfigurationObjects(Vault vault) { Configuration = LoadConfiguration(vault, false); }

		/// <summary>Reads the stored JSON into a new configuration object and resolves its identifiers against the vault.</summary>
		public TConfiguration LoadConfiguration(Vault vault, bool forceReload)
		{
			var configuration = JsonConvert.DeserializeObject<TConfiguration>(ConfManager.LoadText(vault)) ?? new TConfiguration();
			Walk(configuration, (identifier, attribute, editor, name) => identifier?.Resolve(vault.Store, attribute?.Kind ?? MFIdentifierKind.PropertyDef), null);
			return configuration;
		}

		protected void ReinitializeMetadataStructureCache(Vault vault)
		{
			Walk(Configuration, (identifier, attribute, editor, name) => identifier?.Resolve(vault.Store, attribute?.Kind ?? MFIdentifierKind.PropertyDef), null);
		}

		protected virtual IEnumerable<ValidationFinding> CustomValidation(Vault vault, TConfiguration configuration) { yield break; }

		protected virtual void OnConfigurationUpdated(TConfiguration oldConfiguration, bool isValid, bool updateExternals) { }

		/// <summary>
		/// Checks the settings' attributes: a required setting must be given, an identifier must name one
		/// vault element, and a property definition must have one of the allowed data types.
		/// </summary>
		public bool ValidateConfigurationAttributes(Vault vault, TConfiguration configuration, out ValidationResultForValidation result)
		{
			var validation = new ValidationResultForValidation();
			Walk(configuration, (identifier, attribute, editor, name) =>
			{
				bool required = attribute?.Required == true || editor?.IsRequired == true;
				if (identifier == null)
				{
					if (required && attribute?.AllowEmpty != true) validation.Findings.Add(new ValidationFinding(ValidationFindingType.Error, name, "A required setting is empty."));
					return;
				}
				if (!identifier.IsResolved)
				{
					validation.Findings.Add(new ValidationFinding(required ? ValidationFindingType.Error : ValidationFindingType.Warning, name, $"The {attribute?.Kind ?? MFIdentifierKind.PropertyDef} \"{identifier}\" was not found in the vault."));
					return;
				}
				var types = (attribute as MFPropertyDefAttribute)?.Datatypes;
				var def = vault.Store.PropertyDefs.FirstOrDefault(d => d.ID == identifier.ID);
				if (types != null && def != null && !types.Contains(def.DataType))
					validation.Findings.Add(new ValidationFinding(ValidationFindingType.Error, name, $"The property definition \"{identifier}\" has the data type {def.DataType}, which is not allowed here."));
			}, (value, editor) =>
			{
				if (editor?.IsRequired == true && string.IsNullOrWhiteSpace(value)) validation.Findings.Add(new ValidationFinding(ValidationFindingType.Error, editor.Label, "A required setting is empty."));
			});
			result = validation;
			return !validation.Findings.Any(f => f.Type == ValidationFindingType.Error);
		}

		public bool IsValid(Vault vault) => Validate(vault).All(f => f.Type != ValidationFindingType.Error && f.Type != ValidationFindingType.Exception);

		/// <summary>The attribute findings and, when they hold no error, the application's own, as the configuration page lists them.</summary>
		public List<ValidationFinding> Validate(Vault vault)
		{
			var findings = new List<ValidationFinding>();
			if (!ValidateConfigurationAttributes(vault, Configuration, out var result)) return result.Findings;
			findings.AddRange(result.Findings);
			try { findings.AddRange(CustomValidation(vault, Configuration)); }
			catch (Exception e) { findings.Add(new ValidationFinding(ValidationFindingType.Exception, "CustomValidation", e.Message)); }
			return findings;
		}

		/// <summary>An administrator saves the configuration: it is stored, loaded, validated, and the update runs.</summary>
		public List<ValidationFinding> SaveConfiguration(string json)
		{
			Newtonsoft.Json.Linq.JObject.Parse(json);
			ConfManager.Save(PermanentVault, json);
			var oldConfiguration = Configuration;
			Configuration = LoadConfiguration(PermanentVault, true);
			var findings = Validate(PermanentVault);
			OnConfigurationUpdated(oldConfiguration, findings.All(f => f.Type != ValidationFindingType.Error && f.Type != ValidationFindingType.Exception), true);
			return findings;
		}

		public virtual string GetDashboardContent(IConfigurationRequestContext context) => "";
		public virtual IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context) => Enumerable.Empty<CustomDomainCommand>();

		/// <summary>Visits every identifier and string setting of the configuration tree with its attributes.</summary>
		private static void Walk(object node, Action<MFIdentifier, MFIdentifierAttribute, JsonConfEditorAttribute, string> onIdentifier, Action<string, JsonConfEditorAttribute> onText)
		{
			if (node == null) return;
			if (node is IEnumerable list && !(node is string))
			{
				foreach (var item in list) Walk(item, onIdentifier, onText);
				return;
			}
			var type = node.GetType();
			if (type.Assembly == typeof(MFIdentifier).Assembly || type.IsPrimitive) return;
			foreach (var member in type.GetMembers(BindingFlags.Instance | BindingFlags.Public).Where(m => m.GetCustomAttribute<System.Runtime.Serialization.DataMemberAttribute>() != null))
			{
				var memberType = member is PropertyInfo p ? p.PropertyType : ((FieldInfo)member).FieldType;
				object value = member is PropertyInfo pi ? pi.GetValue(node) : ((FieldInfo)member).GetValue(node);
				var editor = member.GetCustomAttribute<JsonConfEditorAttribute>();
				if (memberType == typeof(MFIdentifier)) onIdentifier(value as MFIdentifier, member.GetCustomAttribute<MFIdentifierAttribute>(), editor, member.Name);
				else if (memberType == typeof(string)) onText?.Invoke(value as string, editor);
				else if (!memberType.IsValueType) Walk(value, onIdentifier, onText);
			}
		}
	}
}
