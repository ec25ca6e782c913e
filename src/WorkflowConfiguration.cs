/*
 * Describes the stored configuration that ties one vault workflow, its states and two of its
 * transitions to signing steps, plus a list of signer groups. Attributes drive both storage and
 * the configuration editor: DataMember marks what is serialized, TextEditor and JsonConfEditor set
 * labels, help text and required flags, and MFWorkflow, MFState, MFStateTransition and
 * MFPropertyDef bind each MFIdentifier to a vault element of the matching kind. The nested
 * SignerGroup type names the document and signer properties for one group of signers. Its
 * Properties type holds that group's authentication and signature choices as integers.
 */
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DocuSignVaultApp
{
	/// <summary>
	/// RefMember names the MF_WF_DocuSign property by string, so renaming that property without
	/// updating this text breaks the link.
	/// </summary>
	[DataContract]
	[MFWorkflow(RefMember = "MF_WF_DocuSign")]
	public class WorkflowConfiguration 
	{
		[DataMember]
		[TextEditor(HelpText = "The value of this property will be used as the name of the workflow.", IsRequired = true)]
		public string Name { get; set; }

		/// <summary>
		/// Required with AllowEmpty false means the configuration is incomplete until a workflow is
		/// chosen.
		/// </summary>
		[MFWorkflow(Required = true, AllowEmpty = false)]
		[DataMember]
		[JsonConfEditor(Label = "DocuSign Workflow", HelpText = "The workflow to be set for documents to be signed.")]
		public MFIdentifier MF_WF_DocuSign { get; set; }

		/// <summary>
		/// The four core states (Unsigned, Sent for Signing, Signed, Void Signing) are all
		/// required.
		/// </summary>
		[MFState(Required = true, AllowEmpty = false)]
		[DataMember]
		[JsonConfEditor(Label = "Unsigned", HelpText = "The \"Unsigned\" state in the workflow.")]
		public MFIdentifier MF_ST_DocuSign_Unsigned { get; set; }

		[MFState(Required = true, AllowEmpty = false)]
		[DataMember]
		[JsonConfEditor(Label = "Sent for Signing", HelpText = "The \"Sent for Signing\" state in the workflow.")]
		public MFIdentifier MF_ST_DocuSign_SentForSigning { get; set; }

		[MFState(Required = true, AllowEmpty = false)]
		[DataMember]
		[JsonConfEditor(Label = "Signed", HelpText = "The \"Signed\" state in the workflow.")]
		public MFIdentifier MF_ST_DocuSign_Signed { get; set; }

		[MFState(Required = true, AllowEmpty = false)]
		[DataMember]
		[JsonConfEditor(Label = "Void Signing", HelpText = "The \"Void Signing\" state in the workflow.")]
		public MFIdentifier MF_ST_DocuSign_Voided { get; set; }

		/// <summary>
		/// Declined, Deleted and Timed Out may be left empty. The help text gives Unsigned as their
		/// default, but this class stores nothing for an empty choice.
		/// </summary>
		[MFState(Required = false, AllowEmpty = true)]
		[DataMember]
		[JsonConfEditor(Label = "Signing Declined", HelpText = "The \"Signing Declined\" state in the workflow. Default is \"Unsigned\"")]
		public MFIdentifier MF_ST_DocuSign_Declined { get; set; }

		[MFState(Required = false, AllowEmpty = true)]
		[DataMember]
		[JsonConfEditor(Label = "Document Deleted", HelpText = "The \"Document Deleted\" state in the workflow. Default is \"Unsigned\"")]
		public MFIdentifier MF_ST_DocuSign_Deleted { get; set; }

		[MFState(Required = false, AllowEmpty = true)]
		[DataMember]
		[JsonConfEditor(Label = "Signing Timed Out", HelpText = "The \"Signing Timed Out\" state in the workflow. Default is \"Unsigned\"")]
		public MFIdentifier MF_ST_DocuSign_TimedOut { get; set; }
		
		/// <summary>
		/// Both transitions are required. The help text says the first one starts signing and the
		/// second cancels it.
		/// </summary>
		[MFStateTransition(Required = true, AllowEmpty = false)]
		[DataMember]
		[JsonConfEditor(Label = "State Transition from \"Unsigned\" to \"Sent for Signing\"", HelpText = "The state transition from \"Unsigned\" to \"Sent for Signing\" state. Using this state transition for document will send it to be signed.")]
		public MFIdentifier MF_SC_DocuSign_Unsigned_SentForSigning { get; set; }

		[MFStateTransition(Required = true, AllowEmpty = false)]
		[DataMember]
		[JsonConfEditor(Label = "State transition from \"Sent for Signing\" to \"Void Signing\"", HelpText = "The state transition from \"Sent for Signing\" to \"Void Signing\" state. Using this state transition will cancel document signing.")]
		public MFIdentifier MF_SC_DocuSign_SentForSigning_VoidSigning { get; set; }

		/// <summary>
		/// This is a public field rather than a property. It starts as an empty list, so a new
		/// configuration has no groups instead of null.
		/// </summary>
		[DataMember]
		[JsonConfEditor(Label = "Signer Groups", IsRequired = true, HelpText = "Specifies configuration for all signer groups associated with the workflow.")]
		public List<SignerGroup> signerGroupsList = new List <SignerGroup>();
		/// <summary>
		/// Each group links a lookup property on the document to the signer objects it references.
		/// It also names the text properties read from those signer objects.
		/// </summary>
		public class SignerGroup
		{
			[DataMember]
			[TextEditor(HelpText = "The value of this property will be used as the name of the signer group.", IsRequired = true)]
			public string Name { get; set; }

			/// <summary>
			/// Only single-select or multi-select lookup properties are accepted here, matching the
			/// three status properties below.
			/// </summary>
			[MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
			[DataMember]
			[JsonConfEditor(Label = "Signer Group Property", IsRequired = true, HelpText = "The reference to the signer group property.")]
			public MFIdentifier signerGroupAlias { get; set; }

			/// <summary>
			/// The pending, signed and declined properties are each optional. Their help text says
			/// each is used only when the other two are also configured, so set all three or none.
			/// </summary>
			[MFPropertyDef(AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
			[DataMember]
			[JsonConfEditor(Label = "Waiting for Signers", IsRequired = false, HelpText = "Property for an automatically generated list of signers who have not yet completed the signing process (that is, signed or declined to sign the document). This is only used if \"Signed by Signers\", and \"Declined by Signers\" property configurations have been defined.")]
			public MFIdentifier pendingSignersAlias { get; set; }

			[MFPropertyDef(AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
			[DataMember]
			[JsonConfEditor(Label = "Signed by Signers", IsRequired = false, HelpText = "Property for an automatically generated list of signers who have signed the document. This is only used if \"Waiting for Signers\", and \"Declined by Signers\" property configurations have been defined.")]
			public MFIdentifier signedSignersAlias { get; set; }

			[MFPropertyDef(AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
			[DataMember]
			[JsonConfEditor(Label = "Declined by Signers", IsRequired = false, HelpText = "Property for an automatically generated list of signers who have declined to sign the document. This is only used if \"Signed by Signers\", and \"Waiting for Signers\" property configurations have been defined.")]
			public MFIdentifier declinedSignersAlias { get; set; }

			/// <summary>
			/// Name and email are required text properties on the signer object. Phone, below, is
			/// optional.
			/// </summary>
			[MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeText })]
			[DataMember]
			[JsonConfEditor(Label = "Signer's Name Property", IsRequired = true, HelpText = "The name of the signer. The name property needs to exist in the signer object. The value is sent to DocuSign as the signer's name.")]
			public MFIdentifier nameAlias { get; set; }

			[MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeText })]
			[DataMember]
			[JsonConfEditor(Label = "Signer's Email Property", IsRequired = true, HelpText = "The email address of the signer. The email property needs to exist in the signer object. DocuSign sends signing requests to the email address specified in this property.")]
			public MFIdentifier emailAlias { get; set; }

			/// <summary>
			/// According to the help text, the SMS (3) and Phone Call (4) authentication methods
			/// need this property.
			/// </summary>
			[MFPropertyDef(AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeText })]
			[DataMember]
			[JsonConfEditor(Label = "Signer's Phone Number Property", IsRequired = false, HelpText = "Property for the signer's phone number. To use the \"Phone Call\" or \"SMS\" signer authentication method, this property must be one of the properties of the signer object type. DocuSign uses the specified mobile phone number to give the signer an access code to the document.")]
			public MFIdentifier phoneAlias { get; set; }

			/// <summary>
			/// This starts as a new instance, so each group carries default settings even when none
			/// are configured.
			/// </summary>
			[DataMember]
			[JsonConfEditor(Label = "Signer Group's Properties", HelpText = "Specifies properties for a signer group.")]
			public Properties propertyList = new Properties();
			public class Properties
			{
				[DataMember]
				[JsonConfEditor(Label = "Show Restricted Files", DefaultValue = false, HelpText = "If set to \"Yes\", the signers of this signer group are able to see the restricted files.")]
				public bool showRestrictedDocuments { get; set; }

				/// <summary>
				/// The editor option values "1" to "5" match the numbers in
				/// RecipientAuthentication, and the choice is stored as a plain int. The editor
				/// default of 1 and the initializer both select Email.
				/// </summary>
				[DataMember]
				[JsonConfEditor(Label = "Signer Authentication Method", TypeEditor = "options", DefaultValue = 1, Options = "{selectOptions:[" +
					"{label:\"Email\", value:\"1\"}," +
					"{label:\"Access Code\", value:\"2\"}," +
					"{label:\"SMS\", value:\"3\"}," +
					"{label:\"Phone Call\", value:\"4\"}," +
					"{label:\"Knowledge-Based\", value:\"5\"}" +
					"]}", HelpText = "The authentication method that this signer group must use to get access to the document in DocuSign. For information on the signer authentication methods, refer to DocuSign documentation.")]
				public int recipientAuthenticationType { get; set; } = (int)RecipientAuthentication.Email;

				/// <summary>
				/// The editor offers values 1 to 5 only. SignatureType also defines 6
				/// (SignerHeldEUQualified) and 7 (EUAdvancedOneTimePassword), which can be reached
				/// only by editing the stored value. The default of 1 is DocuSignDefault.
				/// </summary>
				[DataMember]
				[JsonConfEditor(Label = "Signature Type", TypeEditor = "options", DefaultValue = 1, Options = "{selectOptions:[" +
					"{label:\"DocuSign Default\", value:\"1\"}," +
					"{label:\"DS Electronic\", value:\"2\"}," +
					"{label:\"DS Email\", value:\"3\"}," +
					"{label:\"EU Advanced\", value:\"4\"}," +
					"{label:\"IDnow\", value:\"5\"}," +
					"]}", HelpText = "The signature type that this signer group must use to sign the document. It specifies the level of signer identity verification and security. For more information on the signature types, refer to DocuSign documentation.")]
				public int signatureType { get; set; } = (int)SignatureType.DocuSignDefault;
			}

		}
	}
}
