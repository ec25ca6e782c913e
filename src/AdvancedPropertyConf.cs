/*
 * Declares the per-document metadata bindings used by the advanced signing options. Each member
 * names a vault property definition from which a value is read, or into which one is written, such
 * as an email subject, an access code or a routing switch. The class holds no logic; it is a
 * serializable settings section that the configuration editor shows as one labelled field per
 * member. Every binding is optional and may be left empty, so code using these identifiers has to
 * handle an unset one.
 */
using MFiles.VAF.Configuration;
using System.Runtime.Serialization;
using MFilesAPI;

namespace DocuSignVaultApp
{
    /// <summary>
    /// Only members marked DataMember are serialized. The MFPropertyDef attribute on each member
    /// limits, by datatype, which property definitions can be bound to it.
    /// </summary>
    [DataContract]
    public class AdvancedPropertyConf
	{
        /// <summary>
        /// Boolean property: when it reads "Yes" on the document, routing is turned off and every
        /// signer receives the envelope at once, whatever their signer group.
        /// </summary>
        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeBoolean })]  
		[DataMember]
        [JsonConfEditor(Label = "Disable DocuSign Routing", HelpText = "When set to \"Yes\", the document is simultaneously sent for signing to all signers despite their signer group.")]          
        public MFIdentifier MF_PD_DocuSign_DisableDocuSignRouting { get; set; }

        /// <summary>
        /// Multi-line text because it holds a mapping of many file GUIDs to IDs rather than a
        /// single value. It matters only when the GUID-for-replication setting is on.
        /// </summary>
        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeMultiLineText })]  
		[DataMember]
        [JsonConfEditor(Label = "File ID Mapping", HelpText = "Multi-line text property for mapping file GUIDs to IDs. This is only used if the \"File GUID for Replication setting\" is set to \"Yes\".")]          
        public MFIdentifier MF_PD_DocuSign_FilesIDMapping { get; set; }

        /// <summary>
        /// A value here takes precedence over the default email subject in the advanced
        /// configurations; an unset binding leaves that default in use.
        /// </summary>
        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeText })]  
		[DataMember]
        [JsonConfEditor(Label = "Email Subject", HelpText = "The email subject message to be sent to the signer of the document. This property overrides the \"Default Email Subject\" setting under the Advanced Configurations.")]          
        public MFIdentifier MF_PD_DocuSign_Message { get; set; }

        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeText })]  
		[DataMember]
        [JsonConfEditor(Label = "Email Response Message", HelpText = "The email response message received from the DocuSign signers.")]          
        public MFIdentifier MF_PD_DocuSign_Response { get; set; }

        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeMultiLineText })]  
		[DataMember]
        [JsonConfEditor(Label = "Email Body Message", HelpText = "The email body message to be sent to the signer of the document. This property overrides the default message sent by DocuSign in the email body.")]          
        public MFIdentifier MF_PD_DocuSign_Body_Message { get; set; }

        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeMultiLineText })]  
		[DataMember]
        [JsonConfEditor(Label = "Void Signing Message", HelpText = "The email body message to be sent to the signer of the document as a reason for canceling the signing process. This property overrides the \"Default Void Signing Message\" setting under the Advanced Configurations.")]          
        public MFIdentifier MF_PD_DocuSign_Void_Signing_Message { get; set; }

        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeText })]  
		[DataMember]
        [JsonConfEditor(Label = "Names of Restricted Files", HelpText = "The property for the names of the files that have restricted visibility for some signers. Names are separated by commas (for example: \"Proposal.pdf, Contract.pdf\").")]          
        public MFIdentifier MF_PD_DocuSign_Restricted_Document_Names { get; set; }

        /// <summary>
        /// Filled only when the waiting, signed and declined signer property bindings are all set.
        /// It is multi-line so each signer's completion time can sit on its own line.
        /// </summary>
        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeMultiLineText })]  
		[DataMember]
        [JsonConfEditor(Label = "Date and Time of Completed Signing", HelpText = "Multi-line text property for the date and time when each signer completed the signing process (that is, signed or declined to sign the document). This is only used if \"Waiting for Signers\", \"Signed by Signers\", and \"Declined by Signers\" property configurations have been defined.")]          
        public MFIdentifier MF_PD_DocuSign_Signing_Timestamp_Details { get; set; }

        /// <summary>
        /// Integer datatype, so the access code is numeric. It can be entered by hand or written
        /// after sending to a signer group that uses access-code authentication.
        /// </summary>
        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeInteger })]  
		[DataMember]
        [JsonConfEditor(Label = "Access Code", HelpText = "The access code that the person who signs the document must have. You can set the access code manually or automatically after you send the document to a signer group that has the \"Access Code\" signer authentication method enabled.")]          
        public MFIdentifier MF_PD_DocuSign_AccessCode { get; set; }

        /// <summary>
        /// Plain text, unlike the integer access code. Like the access code, it is filled either by
        /// hand or after sending, when a signer group requires a password.
        /// </summary>
        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeText })]  
		[DataMember]
        [JsonConfEditor(Label = "Signature Type Password", HelpText = "The signature type password is necessary to sign the document. The value is set manually or automatically after the document is sent for signing. This happens if one or more signer groups must use a password.")]          
        public MFIdentifier MF_PD_DocuSign_SignatureTypePassword { get; set; }
        
        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeBoolean })]
        [DataMember]
        [JsonConfEditor(Label = "Electronic ID for Verification", HelpText = "If set to \"Yes\", the signers need to verify their advanced electronic identity before they can view and sign the documents")]
        public MFIdentifier MF_PD_DocuSign_ID_Verification_For_Signing { get; set; }

        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeMultiLineText })]
        [DataMember]
        [JsonConfEditor(Label = "CC Emails", HelpText = "Multi-line text property for CC emails to which a copy of the document is sent.")]
        public MFIdentifier MF_PD_DocuSign_CC { get; set; }

        /// <summary>
        /// Works with the restricted file names and CC email bindings above: CC recipients see the
        /// restricted files only when this reads Yes.
        /// </summary>
        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeBoolean })]
        [DataMember]
        [JsonConfEditor(Label = "Show Restricted Files to CC", HelpText = "If this is set to \"Yes\", the CC recipients are able to see files that are set to be restricted.")]
        public MFIdentifier MF_PD_DocuSign_CC_Can_See_Restricted_Documents { get; set; }
    }
}
