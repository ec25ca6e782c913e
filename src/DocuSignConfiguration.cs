/*
 * Describes how the license is shown and which settings the vault application offers for DocuSign
 * signing. DocuSignLicense turns the license fields into a readable multi-line summary through
 * ToString. The other classes are data contracts whose JsonConfEditor and M-Files attributes drive
 * the admin configuration editor. QuickSendAndSignConf nests QuickSendAndSignVisibilityConf, which
 * holds lists of allowed workflow states and object types. AdvancedPropertyConf maps each DocuSign
 * value onto a vault property definition of a fixed data type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logic;
using MFiles.VAF.AppTasks;
using MFilesAPI;
using Aspose.Pdf;
using Aspose.Pdf.Text;
using TabAlignment = Aspose.Pdf.Text.TabAlignment;

namespace DocuSignVaultApp
{
    /// <summary>
    /// Adds a display format to the license content; every section below draws on fields and lists
    /// of the base class.
    /// </summary>
    [DataContract]
    public class DocuSignLicense : LicenseContentBase
    {
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            // An empty license yields a single line and skips every other section.
            if (IsEmpty)
            {
                sb.AppendLine("License is required but not installed.");
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(this.Description))
                {
                    sb.AppendLine(this.Description);
                }

                if (!string.IsNullOrWhiteSpace(this.LicensedTo))
                {
                    // A non-breaking space joins the label and the name, so a wrapping view keeps
                    // them on one line.
                    sb.AppendLine("Licensed to:" + '\u00A0' + LicensedTo);
                }

                // Blank lines separate sections; the error and info blocks add their own trailing
                // blank line only when they have entries.
                sb.AppendLine();
                if (this.Errors.Any())
                {
                    this.Errors.ForEach((string e) => sb.AppendLine(e));
                    sb.AppendLine();
                }

                if (this.Infos.Any())
                {
                    this.Infos.ForEach((string i) => sb.AppendLine(i));
                    sb.AppendLine();
                }

                // A year of 9999 marks no expiry: such a date prints "License does not expire."
                // instead of the formatted expiry date.
                sb.AppendLine($@"License expires: {(licenseExpireDateTime.Year != 9999 ? LicenseExpireDate : @"License does not expire.")}");
                // The maintenance line needs both a non-9999 year and a non-blank formatted date;
                // otherwise it is left out entirely.
                if (maintenanceExpireDateTime.Year != 9999 && !string.IsNullOrWhiteSpace(MaintenanceExpireDate))
                {
                    sb.AppendLine($@"Maintenance subscription expires: {MaintenanceExpireDate}");
                }
                sb.AppendLine();

                // A blank serial number is shown as accepting any serial number.
                sb.AppendLine($@"Required M-Files server serial number: {(!string.IsNullOrWhiteSpace(MFilesSerialNumber) ? MFilesSerialNumber : "Any serial number.")}");
                sb.AppendLine();

                // Only a non-empty vault list prints a count; for example, three vaults give
                // "Valid for 3 identified vault(s).", while a null or empty list prints nothing
                // but the blank line.
                if (Vaults != null && Vaults.Any())
                {
                    sb.AppendLine($@"Valid for {Vaults.Count} identified vault(s).");
                }
                sb.AppendLine();

                // Each user limit prints only when above -1, so 0 prints "Maximum number of named
                // user licenses: 0" while -1 omits the line.
                if (NamedUsers > -1)
                    sb.AppendLine($@"Maximum number of named user licenses: {NamedUsers}");
                if (ConcurrentUsers > -1)
                    sb.AppendLine($@"Maximum number of concurrent licenses: {ConcurrentUsers}");
				if (ReadOnlyUsers > -1)
					sb.AppendLine($@"Maximum number of read-only licenses: {ReadOnlyUsers}");
            }
            return sb.ToString();
        }
    }

	/// <summary>
	/// Settings for when the Quick Send and Sign button is shown: an edit-permission switch and two
	/// optional lists, workflow states and object types, each empty by default.
	/// </summary>
	[DataContract]
	public class QuickSendAndSignVisibilityConf
	{
		/// <summary>
		/// Defaults to true both in the editor and in the property initializer, so a newly created
		/// object starts with the requirement on.
		/// </summary>
		[DataMember]
		[JsonConfEditor(
			DefaultValue = true,
			Label = "Require Edit Permissions",
			HelpText = "When this is set to \"Yes\", the edit permissions to a document are necessary to use Quick Send and Sign."
		)]
		public bool DocuSign_Show_Only_With_Edit_Permission_Enabled { get; set; } = true;
		
		/// <summary>
		/// Starts as an empty list rather than null, and IsRequired false lets the administrator
		/// leave it empty; the help text states that an empty list means no workflow-state
		/// restriction.
		/// </summary>
		[DataMember]
		[JsonConfEditor(
			Label = "Workflow States for Quick Send and Sign",
			IsRequired = false,
			HelpText = "List of workflow states that allow Quick Send and Sign. If no workflow states are added, Quick Send and Sign is enabled for all workflow states.")]
		public List<AllowedWorkflowState> AllowedStates = new List<AllowedWorkflowState>();

		/// <summary>
		/// One workflow-and-state pair; the class-level MFWorkflow attribute refers to the workflow
		/// member through nameof, so renaming that property keeps the reference in step.
		/// </summary>
		[DataContract]
		[MFWorkflow(RefMember = nameof(DocuSign_Enabled_Worflow))]
		public class AllowedWorkflowState
		{
			[DataMember]
			[JsonConfEditor(
				Label = "Workflow",
				HelpText = "Select a workflow that allows Quick Send and Sign."
			)]
			[MFWorkflow(
				Required = true,
				AllowEmpty = false)]
			public MFIdentifier DocuSign_Enabled_Worflow { get; set; }

			/// <summary>
			/// Like the workflow, the state must be chosen and cannot be left empty in the editor.
			/// </summary>
			[DataMember]
			[JsonConfEditor(
				Label = "Workflow State",
				HelpText = "Select the workflow state that allows Quick Send and Sign.")]
			[MFState(
				Required = true,
				AllowEmpty = false)]
			public MFIdentifier DocuSign_Enabled_Workflow_State { get; set; }
		}


		/// <summary>
		/// Empty by default and optional, like AllowedStates; each entry wraps one required object
		/// type identifier.
		/// </summary>
		[DataMember]
		[JsonConfEditor(
			Label = "Object Types for Quick Send and Sign",
			IsRequired = false,
			HelpText = "List of object types that allow Quick Send and Sign. If no object types are added, Quick Send and Sign is enabled for all object types.")]
		public List<AllowedType> AllowedObjectTypes = new List<AllowedType>();

		[DataContract]
		public class AllowedType
		{
			[DataMember]
			[JsonConfEditor(
				Label = "Object Type",
				HelpText = "Select the object type that allows Quick Send and Sign."
			)]
			[MFObjType(Required = true,
					   AllowEmpty = false)]
			public MFIdentifier DocuSign_Enabled_Type { get; set; }
		}
	}

	/// <summary>
	/// Top-level Quick Send and Sign switches, all false by default, plus the visibility block.
	/// </summary>
	[DataContract]
	public class QuickSendAndSignConf
    {
		[DataMember]
		[JsonConfEditor(
			DefaultValue = false,
			Label = "Enable Quick Send and Sign",
			HelpText = "If this is set to \"Yes\", documents can be sent for signing with the \"Send with DocuSign\" button.")]
		public bool DocuSign_Quick_Send_and_Sign_Enabled { get; set; } = false;

        /// <summary>
        /// The two integration-account flags are independent booleans; their help texts describe
        /// the fallback as applying to senders without an account, and the forced flag as applying
        /// to every send.
        /// </summary>
        [DataMember]
        [JsonConfEditor(
            DefaultValue = false,
            Label = "Fallback to Integration Account for Quick Send and Sign",
			HelpText = "If this is set to \"Yes\" and when a sender that has no DocuSign account uses Quick Send and Sign, the document is sent for signing with the DocuSign Integration user account.")]
        public bool DocuSign_Default_Integration_Account_Sending_Enabled { get; set; } = false;

		[DataMember]
		[JsonConfEditor(
			DefaultValue = false,
			Label = "Always use Integration Account for Quick Send and Sign",
			HelpText = "If this is set to \"Yes\", the document is always sent for signing with the DocuSign Integration user account when using Quick Send and Sign.")]
		public bool DocuSign_Force_Integration_Account_Sending { get; set; } = false;


		/// <summary>
		/// Only a system administrator may change this nested block, and the field initializer
		/// means the block is not null on a newly constructed object.
		/// </summary>
		[DataMember]
		[JsonConfEditor(
			Label = "Visibility of \"Send with DocuSign\" button",
			HelpText = "These settings specify when users can see and click the \"Send with DocuSign\" button to use Quick Send and Sign.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public QuickSendAndSignVisibilityConf QuickSendAndSignRestrictionPropConf = new QuickSendAndSignVisibilityConf();
	}

	/// <summary>
	/// Maps DocuSign values onto vault property definitions; every member here is optional and may
	/// stay empty, and its Datatypes filter limits the editor to properties of one data type, such
	/// as boolean, text, multi-line text or integer.
	/// </summary>
	[DataContract]
	public class AdvancedPropertyConf
	{
		[DataMember]
		[JsonConfEditor(
			Label = "Disable DocuSign Routing",
			HelpText = "When set to \"Yes\", the document is simultaneously sent for signing to all signers despite their signer group.")]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true,
			Datatypes = new[] { MFDataType.MFDatatypeBoolean }
		)]
		public MFIdentifier MF_PD_DocuSign_DisableDocuSignRouting { get; set; }

		/// <summary>
		/// Restricted to multi-line text properties, since the value holds a mapping of file GUIDs
		/// to IDs.
		/// </summary>
		[DataMember]
		[JsonConfEditor(
			Label = "File ID Mapping",
			HelpText = "Multi-line text property for mapping file GUIDs to IDs. This is only used if the \"File GUID for Replication setting\" is set to \"Yes\"."
		)]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true,
			Datatypes = new[] { MFDataType.MFDatatypeMultiLineText }
		)]
		public MFIdentifier MF_PD_DocuSign_FilesIDMapping { get; set; }


		[DataMember]
		[JsonConfEditor(
			Label = "Email Subject",
			HelpText = "The email subject message to be sent to the signer of the document. This property overrides the \"Default Email Subject\" setting under the Advanced Configurations."
		)]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true,
			Datatypes = new[] { MFDataType.MFDatatypeText }
		)]
		public MFIdentifier MF_PD_DocuSign_Message { get; set; }

		[DataMember]
		[JsonConfEditor(
			Label = "Email Response Message",
			HelpText = "The email response message received from the DocuSign signers."
		)]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true,
			Datatypes = new[] { MFDataType.MFDatatypeText }
		)]
		public MFIdentifier MF_PD_DocuSign_Response { get; set; }

		[DataMember]
		[JsonConfEditor(
			Label = "Email Body Message",
			HelpText = "The email body message to be sent to the signer of the document. This property overrides the default message sent by DocuSign in the email body."
		)]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true,
			Datatypes = new[] { MFDataType.MFDatatypeMultiLineText }
		)]
		public MFIdentifier MF_PD_DocuSign_Body_Message { get; set; }

		[DataMember]
		[JsonConfEditor(
			Label = "Void Signing Message",
			HelpText = "The email body message to be sent to the signer of the document as a reason for canceling the signing process. This property overrides the \"Default Void Signing Message\" setting under the Advanced Configurations."
		)]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true,
			Datatypes = new[] { MFDataType.MFDatatypeMultiLineText }
		)]
		public MFIdentifier MF_PD_DocuSign_Void_Signing_Message { get; set; }

		[DataMember]
		[JsonConfEditor(
			Label = "Names of Restricted Files",
			HelpText = "The property for the names of the files that have restricted visibility for some signers. Names are separated by commas (for example: \"Proposal.pdf, Contract.pdf\")."
		)]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true,
			Datatypes = new[] { MFDataType.MFDatatypeText }
		)]
		public MFIdentifier MF_PD_DocuSign_Restricted_Document_Names { get; set; }

		[DataMember]
		[JsonConfEditor(
			Label = "Date and Time of Completed Signing",
			HelpText = "Multi-line text property for the date and time when each signer completed the signing process (that is, signed or declined to sign the document). This is only used if \"Waiting for Signers\", \"Signed by Signers\", and \"Declined by Signers\" property configurations have been defined."
		)]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true,
			Datatypes = new[] { MFDataType.MFDatatypeMultiLineText }
		)]
		public MFIdentifier MF_PD_DocuSign_Signing_Timestamp_Details { get; set; }

		/// <summary>
		/// Restricted to integer properties, so the access code must fit a vault integer value.
		/// </summary>
		[DataMember]
		[JsonConfEditor(
			Label = "Access Code",
			HelpText = "The access code required for signing the document. The value of this property is set automatically after the document has been sent for signing if one or more signer groups have the \"Access Code\" signer authentication method enabled."
		)]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true,
			Datatypes = new[] { MFDataType.MFDatatypeInteger }
		)]
		public MFIdentifier MF_PD_DocuSign_AccessCode { get; set; }


		[DataMember]
		[JsonConfEditor(
			Label = "Electronic ID for Verification",
			HelpText = "If set to \"Yes\", the signers need to verify their advanced electronic identity before they can view and sign the documents"
		)]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true,
			Datatypes = new[] { MFDataType.MFDatatypeBoolean }
		)]
		public MFIdentifier MF_PD_DocuSign_ID_Verification_For_Signing { get; set; }

		/// <summary>
		/// Multi-line text, so several CC addresses can fit in one value.
		/// </summary>
		[DataMember]
		[JsonConfEditor(
			Label = "CC Emails",
			HelpText = "Multi-line text property for CC emails to which a copy of the document is sent."
		)]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true,
			Datatypes = new[] { MFDataType.MFDatatypeMultiLineText }
		)]
		public MFIdentifier MF_PD_DocuSign_CC { get; set; }

		[DataMember]
		[JsonConfEditor(
			Label = "Show Restricted Files to CC",
			HelpText = "If this is set to \"Yes\", the CC recipients are able to see files that are set to be restricted."
		)]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true,
			Datatypes = new[] { MFDataType.MFDatatypeBoolean }
		)]
		public MFIdentifier MF_PD_DocuSign_CC_Can_See_Restricted_Documents { get; set; }
	}
}
