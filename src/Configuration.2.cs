/*
 * Holds the vault application's configuration as a data contract whose attributes drive both
 * serialization and the configuration editor. Each member carries an editor label, a required flag
 * and help text, and the security attribute limits who may change it to app and vault support
 * users. Members typed as MFIdentifier refer to vault property definitions, and their
 * MFPropertyDef attributes restrict which data types may be chosen. The four nested sections are
 * created by field initializers, so a newly constructed instance has empty, non-null sections.
 */
using MFiles.VAF.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;

// Representation of application configuration 
namespace DocuSignVaultApp
{
	/// <summary>
	/// DataContract is opt-in, so only members marked DataMember are serialized. The Order values 1
	/// to 11 fix their sequence in the output.
	/// </summary>
	[DataContract]
	public class Configuration
	{
		/// <summary>
		/// This is the only plain string member. The other top-level settings are MFIdentifier
		/// references that point at property definitions in the vault.
		/// </summary>
		[DataMember(Order = 1)]
		[JsonConfEditor(Label = "DocuSign User ID", IsRequired = true, HelpText = "The user id of the DocuSign account used for sending documents for signing. Can be found at DocuSign portal.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.AppAndVaultSupportUsers)] 
		public string DocuSign_UserId { get; set; }

		/// <summary>
		/// Required together with the text-only Datatypes list means the editor accepts only a text
		/// property definition here. Per its help text, the stored envelope reference is what
		/// retrieves completed documents.
		/// </summary>
		[MFPropertyDef(Required = true, Datatypes = new MFilesAPI.MFDataType[] { MFilesAPI.MFDataType.MFDatatypeText })]
		[DataMember(Order = 2)]
		[JsonConfEditor(Label = "Envelope", IsRequired = true, HelpText = "The reference to a unique DocuSign envelope. This is used to retrieve completed documents from DocuSign.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.AppAndVaultSupportUsers)]
		public MFIdentifier MF_PD_DocuSign_Envelope { get; set; }

		/// <summary>
		/// Restricted to timestamp properties, unlike the text-typed neighbours.
		/// </summary>
		[MFPropertyDef(Required = true, Datatypes = new MFilesAPI.MFDataType[] { MFilesAPI.MFDataType.MFDatatypeTimestamp })]
		[DataMember(Order = 3)]
		[JsonConfEditor(Label = "Last Modified", IsRequired = true, HelpText = "The timestamp when the last DocuSign change occurred.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.AppAndVaultSupportUsers)]
		public MFIdentifier MF_PD_DocuSign_LatestChange { get; set; }

		[MFPropertyDef(Required = true, Datatypes = new MFilesAPI.MFDataType[] { MFilesAPI.MFDataType.MFDatatypeText })]
		[DataMember(Order = 4)]
		[JsonConfEditor(Label = "Envelope Status", IsRequired = true, HelpText = "The status of the document according to DocuSign.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.AppAndVaultSupportUsers)]
		public MFIdentifier MF_PD_DocuSign_Status { get; set; }

		/// <summary>
		/// Optional, and AllowEmpty lets the reference stay unset. Code reading this member should
		/// expect no property to be configured.
		/// </summary>
		[MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFilesAPI.MFDataType[] { MFilesAPI.MFDataType.MFDatatypeText })]
		[DataMember(Order = 5)]
		[JsonConfEditor(Label = "Envelope Sender", IsRequired = false, HelpText = "The sender of the envelope when create sender view (instant sending) used.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.AppAndVaultSupportUsers)]
		public MFIdentifier MF_PD_DocuSign_Sender { get; set; }

		[MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFilesAPI.MFDataType[] { MFilesAPI.MFDataType.MFDatatypeText })]
		[DataMember(Order = 6)]
		[JsonConfEditor(Label = "Envelope Signing progress", IsRequired = false, HelpText = "The amount of senders signed and how many signers total.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.AppAndVaultSupportUsers)]
		public MFIdentifier MF_PD_DocuSign_Progress { get; set; }

		/// <summary>
		/// No Datatypes list is given, so any property type passes this attribute's check. The help
		/// text requires a property that shows the automatically created value list, but nothing in
		/// this class enforces that.
		/// </summary>
		[MFPropertyDef(AllowEmpty = true)]
		[DataMember(Order = 7)]
		[JsonConfEditor(Label = "Property for Envelope-Specific Signature Type", IsRequired = false, HelpText = "The property definition for an envelope-specific signature type. The value of this property set in the metadata of a document or an envelope overrides the default signature type of a signer group.\n\nThe property definition specified here must be set to show the values of the automatically created value list \"DocuSign Envelope-Specific Signature Types\".\n\nIf this property is not used in the metadata of a document or an envelope, the signer group's default signature type is used.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.AppAndVaultSupportUsers)]
		public MFIdentifier MF_PD_EnvelopeSpecificSignatureType { get; set; }

		/// <summary>
		/// EmitDefaultValue = false omits the member from serialized output when it is null. The
		/// initializer ensures a new instance starts with an empty section rather than null.
		/// </summary>
		[DataMember(EmitDefaultValue = false, Order = 8)]
		[JsonConfEditor(Label = "Quick Send and Sign Configurations", HelpText = "Settings related to Quick Send and Sign.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.AppAndVaultSupportUsers)]
		public QuickSendAndSignConf QuickSendAndSignPropConf = new QuickSendAndSignConf();

		/// <summary>
		/// Starts as an empty list. Each entry configures one workflow, with its states,
		/// transitions and signer groups.
		/// </summary>
		[DataMember(EmitDefaultValue = false, Order = 9)]
		[JsonConfEditor(Label = "Workflow Configurations", HelpText = "Specifies configuration for all workflows including states and state transitions as well as for properties of all signer groups associated with them.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.AppAndVaultSupportUsers)]
		public List<WorkflowConfiguration> DocuSign_Workflow_Conf = new List<WorkflowConfiguration>();

		[DataMember(EmitDefaultValue = false, Order = 10)]
		[JsonConfEditor(Label = "Advanced Configurations", HelpText = "Specifies the default values for all advanced configurations.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.AppAndVaultSupportUsers)]
		public AdvancedConf AdvancedConf = new AdvancedConf();

		/// <summary>
		/// Kept apart from AdvancedConf: per the help texts, AdvancedConf holds defaults, while
		/// this section holds document-level property settings.
		/// </summary>
		[DataMember(EmitDefaultValue = false, Order = 11)]
		[JsonConfEditor(Label = "Advanced Property Configurations", HelpText = "Specifies the configuration for all document-level advanced property configurations.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.AppAndVaultSupportUsers)]
		public AdvancedPropertyConf AdvancedPropConf = new AdvancedPropertyConf();
	}
}
