/*
 * Declares the advanced defaults of the vault application: where the cloud functions live, which
 * DocuSign environment is used, logging, fetching, placeholders, the envelope summary, default
 * messages, query limiting, and the envelope expiry and reminder defaults. Like the property
 * bindings beside it, it is a serializable settings section with one labelled field per member;
 * the initializers match the editor defaults, so a section saved without a value keeps its default.
 */
using MFiles.VAF.Configuration;
using System.Runtime.Serialization;

namespace DocuSignVaultApp
{
    [DataContract]
    public class AdvancedConf
    {
        /// <summary>
        /// The function name is appended to this text unchanged, so it has to end where the name
        /// begins, usually with a slash.
        /// </summary>
        [DataMember]
        [JsonConfEditor(Label = "Azure Function URL", IsRequired = true, HelpText = "The base URL of the cloud functions that issue DocuSign tokens and the authentication settings. The function name is appended to it.")]
        public string Azure_Function_Url { get; set; }

        [DataMember]
        [JsonConfEditor(Label = "Use DocuSign Demo Environment", DefaultValue = false, HelpText = "When set to \"Yes\", the DocuSign demo environment is used instead of the production environment.")]
        public bool DocuSign_Use_Demo_Environment { get; set; }

        [DataMember]
        [JsonConfEditor(Label = "Write Debug Information", DefaultValue = false, HelpText = "When set to \"Yes\", detailed information is written to the event log.")]
        public bool DocuSign_Write_Debug_Information { get; set; }

        [DataMember]
        [JsonConfEditor(Label = "Fetch Signed Documents", DefaultValue = true, HelpText = "When set to \"Yes\", envelope statuses and signed documents are fetched from DocuSign regularly.")]
        public bool DocuSign_Fetch_Signed_Documents { get; set; } = true;

        [DataMember]
        [JsonConfEditor(Label = "Hide Placeholders", DefaultValue = false, HelpText = "When set to \"Yes\", the signature, initials and date placeholders are hidden in the documents before sending.")]
        public bool DocuSign_Hide_Placeholders { get; set; }

        [DataMember]
        [JsonConfEditor(Label = "Include Summary", DefaultValue = false, HelpText = "When set to \"Yes\", the summary of the envelope is saved to the object as a file.")]
        public bool DocuSign_Summary_Include { get; set; }

        /// <summary>
        /// Also keeps a stored summary out of the next send: a file with this title is never sent.
        /// </summary>
        [DataMember]
        [JsonConfEditor(Label = "Summary Document Name", DefaultValue = "Summary", HelpText = "The title of the summary file saved to the object.")]
        public string DocuSign_Summary_Document_Name { get; set; } = "Summary";

        [DataMember]
        [JsonConfEditor(Label = "Default Email Subject", DefaultValue = "Please sign this document", HelpText = "The email subject sent to the signers when the document has no email subject property value.")]
        public string DocuSign_Message_Default { get; set; } = "Please sign this document";

        [DataMember]
        [JsonConfEditor(Label = "Default Void Signing Message", DefaultValue = "The signing process was canceled.", HelpText = "The reason sent to the signers when the signing process is canceled and the document has no void signing message property value.")]
        public string DocuSign_Void_Signing_Message_Default { get; set; } = "The signing process was canceled.";

        /// <summary>
        /// Seconds for the placeholder search of all files of one send together; it must be
        /// positive because it becomes a timer interval.
        /// </summary>
        [DataMember]
        [JsonConfEditor(Label = "Placeholder Search Limit", DefaultValue = 30, HelpText = "The time in seconds (more than zero) that the search for placeholders in the documents of one envelope may take.")]
        public int DocuSign_Placeholder_Search_Limit { get; set; } = 30;

        [DataMember]
        [JsonConfEditor(Label = "Use DocuSign Query Limiting", DefaultValue = false, HelpText = "When set to \"Yes\", fetching stops while fewer DocuSign API queries remain than the query limit.")]
        public bool DocuSign_Use_DocuSign_Query_Limiting { get; set; }

        [DataMember]
        [JsonConfEditor(Label = "Query Limit", DefaultValue = 100, HelpText = "The number of remaining DocuSign API queries below which fetching stops when query limiting is used.")]
        public int DocuSign_Query_Limit { get; set; } = 100;

        [DataMember]
        [JsonConfEditor(Label = "File GUID for Replication", DefaultValue = false, HelpText = "When set to \"Yes\", signed files are matched to the object's files by file GUID through the \"File ID Mapping\" property, so that they also match in replicated vaults.")]
        public bool DocuSign_Use_File_GUID_For_Replication { get; set; }

        [DataMember]
        [JsonConfEditor(Label = "Require Electronic Identification", DefaultValue = false, HelpText = "When set to \"Yes\", the signers verify their identity before signing unless the document's \"Electronic ID for Verification\" property says otherwise.")]
        public bool DocuSign_Default_ID_Verification_For_Signing { get; set; }

        [DataMember]
        [JsonConfEditor(Label = "Use Account Default Notifications", DefaultValue = true, HelpText = "When set to \"Yes\", the expiration and reminder settings of the DocuSign account are used instead of the settings below.")]
        public bool DocuSign_Default_Use_Account_Default_Notifications { get; set; } = true;

        [DataMember]
        [JsonConfEditor(Label = "Envelope Expiration Enabled", DefaultValue = false, HelpText = "When set to \"Yes\", envelopes expire after the given number of days.")]
        public bool DocuSign_Default_Envelope_Expire_Enabled { get; set; }

        [DataMember]
        [JsonConfEditor(Label = "Envelope Expires After (days)", DefaultValue = 120, HelpText = "The number of days after which an envelope expires.")]
        public int DocuSign_Envelope_Expire_After_days { get; set; } = 120;

        /// <summary>
        /// On a workflow send, a warning at or after the expiry is sent as 0, which means no warning.
        /// </summary>
        [DataMember]
        [JsonConfEditor(Label = "Expiration Warning (days before)", DefaultValue = 3, HelpText = "The number of days before the expiration when the signers are warned.")]
        public int DocuSign_Envelope_Expire_Warning_days { get; set; } = 3;

        [DataMember]
        [JsonConfEditor(Label = "Envelope Reminders Enabled", DefaultValue = false, HelpText = "When set to \"Yes\", the signers are reminded of envelopes they have not signed.")]
        public bool DocuSign_Default_Envelope_Reminder_Enabled { get; set; }

        [DataMember]
        [JsonConfEditor(Label = "First Reminder After (days)", DefaultValue = 2, HelpText = "The number of days after sending when the first reminder is sent.")]
        public int DocuSign_Envelope_Reminder_After_days { get; set; } = 2;

        [DataMember]
        [JsonConfEditor(Label = "Reminder Frequency (days)", DefaultValue = 2, HelpText = "The number of days between reminders.")]
        public int DocuSign_Envelope_Reminder_Frequency_days { get; set; } = 2;
    }
}
