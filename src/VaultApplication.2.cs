/*
 * Connects an M-Files vault to DocuSign. It sends documents for signing, voids envelopes, and
 * brings envelope status and signed files back into the vault on a schedule. When the
 * configuration is loaded or changes, GetAllWorkflowConfigurations rebuilds a set of per-workflow
 * dictionaries, and BeforeCheckInChanges, UploadToMFiles, UpdateState and the object searches all
 * read them. A send starts either from a check-in whose state matches a configured DocuSign
 * workflow ID, or from the OpenSenderView extension method (quick send). A recurring sequential
 * task runs the fetch path: ObjectsSentForSigning finds pending objects, MFDocuSign.Retrieve gets
 * their envelopes, and UploadToMFiles writes files and metadata back. A stored object-ID range
 * narrows the search when a full search is truncated, and configuration changes are broadcast so
 * other servers reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MFiles.VAF;
using MFiles.VAF.Core;
using MFiles.VAF.AppTasks;
using MFilesAPI;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Common;
using System.Globalization;
using Newtonsoft.Json;
using DocuSign.eSign.Client;
using DocuSign.eSign.Client.Auth;
using System.Threading;
using System.Xml;
using System.IO;
using Newtonsoft.Json.Linq;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Configuration.Domain.ClientDirective;
using Task = System.Threading.Tasks.Task;
using Aspose.Pdf;

namespace DocuSignVaultApp
{
    /// <summary>
    /// This is the base class for the server.
    /// </summary>
    public partial class VaultApplication : MFiles.VAF.Core.ConfigurableVaultApplicationBase<Configuration>
    {
        /// <summary>
        /// The message shown to the user when the selected DocuSign signature type is not supported
        /// by the current account.
        /// </summary>
        private const string UnsupportedSignatureTypeMessage =
            "DocuSign signature type is not supported by current DocuSign account.";
        /// <summary>
        /// The temporary file folder path.
        /// </summary>
        public string DirectoryPath = Directory.GetCurrentDirectory() + "\\temp\\";

        /// <summary>
        /// Guards FetchDocuSignSignatureChanges through Monitor.TryEnter, so only one fetch runs at
        /// a time in this process. A second caller does not wait; it logs an error and returns.
        /// </summary>
        private object LockFetchChanges = new object();
        /// <summary>
        /// Serializes the read-modify-save of the stored object-ID range after a send in
        /// BeforeCheckInChanges, so concurrent check-ins that widen the range don't lose each
        /// other's bounds. The fetch path narrows the same range while holding LockFetchChanges
        /// instead.
        /// </summary>
        private object LockNvsChanges = new object();

        #region AzureTenantIDSupport
        /// <summary>
        /// One command instance shared by three places. StartApplication fills in its ID and
        /// Execute handler, GetCommands exposes it, and GetDashboardContent binds it to the
        /// authentication panel button. Replacing the instance would disconnect the button from its
        /// handler.
        /// </summary>
        private readonly CustomDomainCommand cmdHeaderButtonCommandAuthenticate = new CustomDomainCommand();

        /// <summary>
        /// IDs of every configured DocuSign workflow, in configuration order, rebuilt by
        /// GetAllWorkflowConfigurations. The first entry is logged as the main workflow. Membership
        /// decides whether an object is handled as workflow-driven, which UploadToMFiles treats
        /// fully, or as quick-sent, which UpdateState treats.
        /// </summary>
        private List<int> allWorkflowIDs = new List<int>();
        /// <summary>
        /// One sent-for-signing state ID per configured workflow. The fetch searches keep workflow
        /// objects only while they are in one of these states. They exclude non-workflow objects
        /// that happen to be in one.
        /// </summary>
        private List<int> allSentForSigningStateIDs = new List<int>();
        /// <summary>
        /// Workflow ID mapped to the ordered signer group property IDs. The order matters:
        /// BeforeCheckInChanges numbers the signer groups by their position in this list when it
        /// adds signers.
        /// </summary>
        private Dictionary<int, List<int>> allSignerGroupPropertyIDs = new Dictionary<int, List<int>>();
        /// <summary>
        /// Workflow ID, then signer group property ID, mapped to the property IDs that hold a
        /// signer's name, email and phone. Each of the three is -1 when that alias is not
        /// configured for the group.
        /// </summary>
        private Dictionary<int, Dictionary<int, SignerPropId>> propertiesOfSigner = new Dictionary<int, Dictionary<int, SignerPropId>>();
        /// <summary>
        /// Workflow ID, then signer group property ID, mapped to the recipient authentication
        /// method. If a group appears twice in one workflow, only the first entry is kept, because
        /// insertion checks ContainsKey.
        /// </summary>
        private Dictionary<int, Dictionary<int, RecipientAuthentication>> signerGroupSignerAuthenticationProperties = new Dictionary<int, Dictionary<int, RecipientAuthentication>>();
        /// <summary>
        /// Workflow ID, then signer group property ID, mapped to the configured signature type. An
        /// envelope-specific signature type on the object overrides it during a send. A duplicate
        /// group keeps the first value.
        /// </summary>
        private Dictionary<int, Dictionary<int, SignatureType>> signerGroupSignatureTypeProperties = new Dictionary<int, Dictionary<int, SignatureType>>();
        /// <summary>
        /// Workflow ID mapped to the signer group properties whose configuration allows them to see
        /// restricted documents. It is passed to MFDocuSign.Upload. A workflow with no such group
        /// has no key, and BeforeCheckInChanges then passes an empty list.
        /// </summary>
        private Dictionary<int, List<int>> allowedSignerGroupsDict = new Dictionary<int, List<int>>();
        /// <summary>
        /// Object ID, then signer group property ID, mapped to per-signer status entries.
        /// UploadToMFiles reads it to move signer lookups from pending to signed or declined,
        /// matching entries by the signer object's ObjId.
        /// </summary>
        public Dictionary<int, Dictionary<int, List<SignedObjectInfo>>> allNewSignersSignedObjectsInfo = new Dictionary<int, Dictionary<int, List<SignedObjectInfo>>>();
        /// <summary>
        /// Object ID mapped to signer status lines (name, email, time, status, reason).
        /// UploadToMFiles sorts them by UTC time and appends them to the signing timestamp details
        /// text. It also uses them to decide whether to write progress.
        /// </summary>
        public Dictionary<int, List<SignedInfo>> allNewAddedSignersSignedInfo = new Dictionary<int, List<SignedInfo>>();
        /// <summary>
        /// Workflow ID, then signer group property ID, mapped to the pending, signed and declined
        /// tracking property IDs, with -1 where unset. After a send, it fills the pending list and
        /// clears the signed list. During a fetch, it moves signers between the lists.
        /// </summary>
        public Dictionary<int, Dictionary<int, TrackingInfo>> trackSigningProcessPropertiesDict = new Dictionary<int, Dictionary<int, TrackingInfo>>();

        /// <summary>
        /// Property IDs from which a signer's name, email and phone are read. Built per signer
        /// group in GetAllWorkflowConfigurations, using -1 for any alias the group leaves empty.
        /// </summary>
        public class SignerPropId
        {
            public int Name { get; set; }
            public int Email { get; set; }
            public int Phone { get; set; }
        }
        /// <summary>
        /// Status of one signer object within an envelope, matched against pending-signer lookups
        /// by ObjId. Timestamp is text that UploadToMFiles parses with DateTime.Parse in the
        /// current culture, so it must be in a format that culture accepts.
        /// </summary>
        public class SignedObjectInfo
        {
            public int ObjId { get; set; }
            public string Email { get; set; }
            public string Timestamp { get; set; }
            public string Status { get; set; }
            public string Reason { get; set; }
        }
        /// <summary>
        /// One line of the signing timestamp details text. Timestamp is converted to UTC and used
        /// as a SortedList key, so two entries with the same UTC time in one upload make
        /// SortedList.Add throw, and that upload fails.
        /// </summary>
        public class SignedInfo
        {
            public string Name { get; set; }
            public string Email { get; set; }
            public DateTime Timestamp { get; set; }
            public string Status { get; set; }
            public string Reason { get; set; }
        }
        /// <summary>
        /// Property IDs of the three multi-select lookups that track a signer group: signers still
        /// waiting, signers who signed, and signers who declined. Each is -1 when not configured,
        /// and -1 makes UpdatePropertiesAfterSend skip that property.
        /// </summary>
        public class TrackingInfo
        {
            public int PendingSignersPropertyID { get; set; }
            public int SignedSignerPropertyID { get; set; } 
            public int DeclinedSignerPropertyID { get; set; }
        }
        #endregion

        /// <summary>
        /// The default constructor.
        /// </summary>
        public VaultApplication()
        {
            // Read the current Aspose license file from the embedded assembly, preventing reliance on the local Aspose license file
            new Aspose.Pdf.License().SetLicense("DocuSignVaultApp.Aspose.Total.lic");

            // Creates the temp folder under the process's working directory before any document is
            // written there. Directory.CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(DirectoryPath);

            // Enable secure options.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            // The application starts out as started and licensed. SetApplicationLicense and
            // CheckDocuSignLicenseStatusChanges can later clear IsLicenseValid.
            // OnConfigurationUpdated sets SuccessfullyStarted from the validation result.
            SuccessfullyStarted = true;
            IsLicenseValid = true;

            // Initialize license.
            try
            {
                // If the license manager can't be created, the exception is written to the event
                // log and construction finishes without rethrowing.
                License = new MFDocuSignLicenseManager();
            }
            catch (Exception e)
            {
                SysUtils.ReportErrorToEventLog(EventSourceIdentifier, e.Message);
            }
        }

        /// <summary>
        /// Checks that the property is not already used by another configuration entry.
        /// </summary>
        /// <param name="properties"></param>
        /// <param name="property"></param>
        /// <param name="propertyName"></param>
        /// <returns>An error message, or an empty string if the property is unique.</returns>
        protected string checkUniqueProperty(Dictionary<int, string> properties, MFIdentifier property, string propertyName)
        {
            // Registers property.ID in the dictionary shared across calls. Dictionary.Add throwing
            // ArgumentException on a repeated key is what detects reuse. Example: Envelope and
            // Status both use ID 1050, so the second call lands in the catch and returns "Property
            // ID is same with MF_PD_DocuSign_Envelope.". A null property adds nothing and returns
            // the empty string.
            string error = "";
            try
            {
                if (property != null)
                {
                    properties.Add(property.ID, propertyName);
                }
            }
            catch (ArgumentException)
            {
                string existingName = properties[property.ID];
                error = "Property ID is same with " + existingName + ".";
            }
            return error;
        }

        /// <summary>
        /// Custom validation for configuration.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        protected override IEnumerable<ValidationFinding> CustomValidation(Vault vault, Configuration config)
        {
            // Try setting up the connection if it's not set up already.
            try
            {
                // A fresh MFDocuSign is built from this application on every validation. If
                // construction throws, the exception is ignored here and the earlier instance
                // stays in place.
                this.MFDocuSign = new MFDocuSign(this);
            }
            catch (Exception)
            { }

            // Check that we can acquire the access tokens with the given credentials. Request the token from DocuSign immediately.
            string credentialError = null;
            try
            {
                // Tokens are set to null before RefreshTokens(null). An exception from the refresh
                // is kept as the credential error, which is reported below and also skips the
                // signature-provider fetch.
                this.DocuSignTokens = null;
                this.RefreshTokens(null);
            }
            catch (Exception except)
            {
                credentialError = except.Message;
            }

            if (credentialError != null)
            {
                string dialogMessage = DocuSignAuthorization.UserReadableErrorMessage(credentialError);
                // The raw refresh error is turned into readable text by
                // DocuSignAuthorization.UserReadableErrorMessage and reported against the DocuSign
                // user ID field.
                yield return new ValidationFinding(ValidationFindingType.Error, "DocuSign User ID", dialogMessage);
            }
            
            // Also validate that the signer properties are unique.
            var properties = new Dictionary<int, string>();
            // All five core DocuSign properties go into one dictionary, so each check compares
            // against every property checked before it. The order of the checks decides which name
            // appears in the message. The first property is never reported; the later duplicate
            // is.
            string checkError = "";
            string reference = "MF_PD_DocuSign_Envelope";
            if ("" != (checkError = checkUniqueProperty(properties, config.MF_PD_DocuSign_Envelope, reference)))
            {
                yield return new ValidationFinding(ValidationFindingType.Error, reference, checkError);
            }
            reference = "MF_PD_DocuSign_LatestChange";
            if ("" != (checkError = checkUniqueProperty(properties, config.MF_PD_DocuSign_LatestChange, reference)))
            {
                yield return new ValidationFinding(ValidationFindingType.Error, reference, checkError);
            }
            reference = "MF_PD_DocuSign_Status";
            if ("" != (checkError = checkUniqueProperty(properties, config.MF_PD_DocuSign_Status, reference)))
            {
                yield return new ValidationFinding(ValidationFindingType.Error, reference, checkError);
            }
            reference = "MF_PD_DocuSign_Sender";
            if ("" != (checkError = checkUniqueProperty(properties, config.MF_PD_DocuSign_Sender, reference)))
            {
                yield return new ValidationFinding(ValidationFindingType.Error, reference, checkError);
            }
            reference = "MF_PD_DocuSign_Progress";
            if ("" != (checkError = checkUniqueProperty(properties, config.MF_PD_DocuSign_Progress, reference)))
            {
                yield return new ValidationFinding(ValidationFindingType.Error, reference, checkError);
            }

            // Check that signature type is valid
            bool signatureProvidersFetched = false;
            string errorMessageSignatureType = "";
            List<DocuSign.eSign.Model.AccountSignatureProvider> supportedSignatureProviders = new List<DocuSign.eSign.Model.AccountSignatureProvider>();
            // Providers are fetched only when credentials worked. If the fetch throws,
            // signatureProvidersFetched stays false, the per-group type checks are skipped, and
            // the exception text becomes a single warning at the end.
            if (credentialError == null)
            {
                try
                {
                    supportedSignatureProviders = this.MFDocuSign.GetSupportedSignatureProviders();
                    signatureProvidersFetched = true;
                }
                catch (Exception ec)
                {                    
                    errorMessageSignatureType = ec.Message;
                }
            }

            // Validate additional workflows.
            List<int> workFlowIds = new List<int>();
            Dictionary<int, List<int>> signerGroupIds = new Dictionary<int, List<int>>();
            Dictionary<int, List<int>> trackingPropertyIds = new Dictionary<int, List<int>>();
            // Set when any signer group in any workflow uses access-code authentication. After the
            // loop it requires the access code property, which BeforeCheckInChanges writes the
            // generated code into.
            bool needAccessCodeProperty = false;
            foreach (WorkflowConfiguration wc in config.DocuSign_Workflow_Conf)
            {
                if (wc != null && wc.MF_WF_DocuSign != null)
                {
                    // A repeated workflow is reported once. The continue then skips its signer
                    // groups and transitions, so they are not validated a second time.
                    if (!workFlowIds.Contains(wc.MF_WF_DocuSign.ID))
                    {
                        workFlowIds.Add(wc.MF_WF_DocuSign.ID);
                    }
                    else
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, "Alias", string.Format("Sorry, but you can't configure the workflow \"{0}\" because the same workflow already exists.", wc.MF_WF_DocuSign.Alias));
                        continue;
                    }

                    // Validate additional signer groups.
                    foreach (WorkflowConfiguration.SignerGroup sg in wc.signerGroupsList)
                    {
                        if (sg != null && sg.signerGroupAlias != null)
                        {
                            if (sg.propertyList.recipientAuthenticationType == (int)RecipientAuthentication.AccessCode)
                            {
                                needAccessCodeProperty = true;
                            }

                            // SMS authentication, knowledge-based authentication and the IDnow
                            // signature type all need the signer's phone. This flag drives the
                            // phoneAlias check below.
                            bool needEnvelopeStorageProperty = false;
                            if (sg.propertyList.recipientAuthenticationType == (int)RecipientAuthentication.SMSAuthentication ||
                                sg.propertyList.recipientAuthenticationType == (int)RecipientAuthentication.KnowledgeBasedAuthentication ||
                                sg.propertyList.signatureType == (int)SignatureType.IDnow)
                            {
                                needEnvelopeStorageProperty = true;
                            }
                            
                            // Signer group IDs are tracked per workflow. A duplicate within one
                            // workflow is reported and the rest of that group's checks are
                            // skipped. The same group property used in two different workflows is
                            // accepted.
                            if (signerGroupIds.ContainsKey(wc.MF_WF_DocuSign.ID))
                            {
                                if (!signerGroupIds[wc.MF_WF_DocuSign.ID].Contains(sg.signerGroupAlias.ID))
                                {
                                    signerGroupIds[wc.MF_WF_DocuSign.ID].Add(sg.signerGroupAlias.ID);
                                }
                                else
                                {
                                    yield return new ValidationFinding(ValidationFindingType.Error, "signerGroupAlias", string.Format("Sorry, but you can't configure the signer group \"{0}\" because the same signer group already exists.", sg.signerGroupAlias.Alias));
                                    continue;
                                }                                
                            }
                            else
                            {
                                var tempList = new List<int>();
                                tempList.Add(sg.signerGroupAlias.ID);
                                signerGroupIds.Add(wc.MF_WF_DocuSign.ID, tempList);
                            }

                            // Check that phone is used without related authentication and signature type methods.
                            if (needEnvelopeStorageProperty && !Helper.CheckPropertyValue(sg.phoneAlias))
                            {
                                yield return new ValidationFinding(ValidationFindingType.Error,
                                    "phoneAlias",
                                    $"To use the selected signature type for the signer group \"{sg.Name}\" specify the signer's phone number.");
                            }                            

                            // Validate Signature Type.
                            if (signatureProvidersFetched)
                            {
                                SignatureType signatureType = (SignatureType)sg.propertyList.signatureType;
                                // Unsupported types are collected into one text as "Workflow /
                                // Signer Group / Signature Type" lines and reported as a single
                                // warning after all workflows, not as an error.
                                if (!IsSupportedSignatureType(supportedSignatureProviders, signatureType))
                                {
                                    errorMessageSignatureType += string.Format("Workflow: \"{0}\" Signer Group: \"{1}\" Signature Type: \"{2}\".\n", wc.Name, sg.Name, signatureType);
                                }
                            }
                            // Check that aliases are configured properly.
                            if (sg.pendingSignersAlias != null && sg.signedSignersAlias != null && sg.declinedSignersAlias != null)
                            {
                                if (trackingPropertyIds.ContainsKey(wc.MF_WF_DocuSign.ID))
                                {
                                    if (!trackingPropertyIds[wc.MF_WF_DocuSign.ID].Contains(sg.pendingSignersAlias.ID) &&
                                        !trackingPropertyIds[wc.MF_WF_DocuSign.ID].Contains(sg.signedSignersAlias.ID) &&
                                        !trackingPropertyIds[wc.MF_WF_DocuSign.ID].Contains(sg.declinedSignersAlias.ID))
                                    {
                                        trackingPropertyIds[wc.MF_WF_DocuSign.ID].Add(sg.pendingSignersAlias.ID);
                                        trackingPropertyIds[wc.MF_WF_DocuSign.ID].Add(sg.signedSignersAlias.ID);
                                        trackingPropertyIds[wc.MF_WF_DocuSign.ID].Add(sg.declinedSignersAlias.ID);
                                    }
                                    else
                                    {
                                        yield return new ValidationFinding(ValidationFindingType.Error, "signerGroupAlias", string.Format("Sorry, but you can't configure the properties \"{0}, {1}, {2}\" because one of them already exists for some other signer group.", sg.pendingSignersAlias.Alias, sg.signedSignersAlias.Alias, sg.declinedSignersAlias.Alias));
                                    }
                                }
                                else
                                {
                                    var tempList = new List<int>();
                                    tempList.Add(sg.pendingSignersAlias.ID);
                                    tempList.Add(sg.signedSignersAlias.ID);
                                    tempList.Add(sg.declinedSignersAlias.ID);
                                    trackingPropertyIds.Add(wc.MF_WF_DocuSign.ID, tempList);
                                }
                            }
                            else if (sg.pendingSignersAlias != null || sg.signedSignersAlias != null || sg.declinedSignersAlias != null)
                            {
                                if (sg.pendingSignersAlias == null)
                                {
                                    yield return new ValidationFinding(ValidationFindingType.Error, "signerGroupAlias", $"Sorry, but \"Waiting for Signers\" property cannot be empty if either \"Signed by Signers\" or \"Declined by Signers\" property configurations are defined.");
                                }
                                if (sg.signedSignersAlias == null)
                                {
                                    yield return new ValidationFinding(ValidationFindingType.Error, "signerGroupAlias", $"Sorry, but \"Signed by Signers\" property cannot be empty if either \"Waiting for Signers\" or \"Declined by Signers\" property configurations are defined.");
                                }
                                if (sg.declinedSignersAlias == null)
                                {
                                    yield return new ValidationFinding(ValidationFindingType.Error, "signerGroupAlias", $"Sorry, but \"Declined by Signers\" property cannot be empty if either \"Waiting for Signers\" or \"Signed by Signers\" property configurations are defined.");
                                }
                            }
                        }
                    }
                                        

                    // Reads the workflow's transitions from the vault to check that the configured
                    // send and void transitions really connect the configured states.
                    var stateTransitions = this.PermanentVault.WorkflowOperations.GetWorkflowAdmin(wc.MF_WF_DocuSign.ID).StateTransitions;

                    StateTransition unsignedToSent = null;
                    StateTransition sentToVoided = null;

                    // The transitions are looked up only when both are configured. If either one
                    // is missing, both variables stay null and both errors below are reported.
                    if (wc.MF_SC_DocuSign_Unsigned_SentForSigning != null &&
                        wc.MF_SC_DocuSign_SentForSigning_VoidSigning != null)
                    {
                        foreach (StateTransition st in stateTransitions)
                        {
                            if (st.ID.Equals(wc.MF_SC_DocuSign_Unsigned_SentForSigning.ID))
                            {
                                unsignedToSent = st;
                            }
                            if (st.ID.Equals(wc.MF_SC_DocuSign_SentForSigning_VoidSigning.ID))
                            {
                                sentToVoided = st;
                            }
                        }
                    }

                    if (unsignedToSent != null)
                    {
                        // The send transition is compared only when both its states are
                        // configured. It must lead from the unsigned state to the sent-for-signing
                        // state.
                        if (wc.MF_ST_DocuSign_SentForSigning != null && wc.MF_ST_DocuSign_Unsigned != null &&
                            (unsignedToSent.FromState != wc.MF_ST_DocuSign_Unsigned.ID || unsignedToSent.ToState != wc.MF_ST_DocuSign_SentForSigning.ID))
                        {
                            yield return new ValidationFinding(ValidationFindingType.Error, "MF_SC_DocuSign_Unsigned_SentForSigning", "Sorry, but you can't configure the state transition \"" + wc.MF_SC_DocuSign_Unsigned_SentForSigning.Alias + "\" because of invalid to/from workflow state");
                        }
                    }
                    else
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, "MF_SC_DocuSign_Unsigned_SentForSigning", "Configuration is invalid because no workflow state transitions are set.");
                    }

                    if (sentToVoided != null)
                    {
                        // The void transition must lead from the sent-for-signing state to the
                        // voided state.
                        if (sentToVoided.FromState != wc.MF_ST_DocuSign_SentForSigning.ID || sentToVoided.ToState != wc.MF_ST_DocuSign_Voided.ID)
                        {
                            yield return new ValidationFinding(ValidationFindingType.Error, "MF_SC_DocuSign_SentForSigning_VoidSigning", "Sorry, but you can't configure the state transition \"" + wc.MF_SC_DocuSign_SentForSigning_VoidSigning.Alias + "\" because of invalid to/from workflow state");
                        }
                    }
                    else
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, "MF_SC_DocuSign_SentForSigning_VoidSigning", "Configuration is invalid because a workflow state transition is not set.");
                    }

                    sentToVoided = null;
                }
                else
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "DocuSign_Workflow_Conf", "Configuration is invalid because a workflow is null.");
                }
            }

            // Access-code signers need somewhere to store the generated code, so the property is
            // required whenever any group uses access-code authentication.
            if (needAccessCodeProperty && !Helper.CheckPropertyValue(config.AdvancedPropConf.MF_PD_DocuSign_AccessCode))
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "MF_PD_DocuSign_AccessCode", $"DocuSign Access Code property needs to be defined when access code is used.");
            }

            // Provider problems are warnings, never errors. With providers fetched, the text lists
            // each failing workflow, group and type, followed by a caveat about multi-organization
            // accounts. Otherwise it carries the exception message from the fetch.
            if (errorMessageSignatureType.Length > 0)
            {
                if (signatureProvidersFetched)
                {
                    errorMessageSignatureType += "\nWhen the DocuSign account has organizations with different signature types, this warning can be incorrect.";
                    yield return new ValidationFinding(ValidationFindingType.Warning, "DocuSign signature types are faulty.", "DocuSign signature type is not supported by current DocuSign account.\n\n" + errorMessageSignatureType);
                }
                else
                {
                    yield return new ValidationFinding(ValidationFindingType.Warning, "DocuSign signature types could not be fetched.", "Signature types could not be fetched from DocuSign.\n" + errorMessageSignatureType);
                }
            }
        }

        /// <summary>
        /// Checks whether a DocuSign signature type is supported by the provided account.
        /// </summary>
        /// <param name="supportedSignatureProviders">Supported signature providers retrieved with the GetAccountSignatureProvider API.
        /// The providers are from the email service perspective, so each signature type may require certain email service providers.
        /// The provider name is not the same for all signature types. E.g. IDnow signature type is called DocuSign_EU_Qualified_IDnow_TSP in the GetAccountSignatureProvider response.
        /// The email service provider determines the billing code and also which signing method is used to sign the envelope.</param>
        /// <param name="signatureType">The signature type to check</param>
        /// <returns></returns>
        protected static bool IsSupportedSignatureType(List<DocuSign.eSign.Model.AccountSignatureProvider> supportedSignatureProviders, SignatureType signatureType)
        {
            // The signature type to provider name mapping here is based on https://developers.docusign.com/docs/esign-rest-api/reference/accounts/accountsignatureproviders/listsignatureproviders/
            string providerName;
            // Maps each signature type to the provider name DocuSign reports for it. Any enum
            // value not listed here returns false immediately.
            switch (signatureType)
            {
                case SignatureType.DocuSignDefault:
                    // No need to specify a provider
                    providerName = "";
                    break;
                case SignatureType.DSEmail:
                    providerName = "ds_email";
                    break;
                case SignatureType.DSElectronic:
                    providerName = "UniversalSignaturePen_ImageOnly";
                    break;
                case SignatureType.EUAdvanced:
                    providerName = "UniversalSignaturePen_OpenTrust_Hash_TSP";
                    break;
                case SignatureType.IDnow:
                    providerName = "DocuSign_EU_Qualified_IDnow_TSP";
                    break;
                default:
                    return false;
            }

            // Don't check when explicitly selecting the default signature method
            if (signatureType == SignatureType.DocuSignDefault)
            {
                return true;
            }

            // Case-insensitive match on the provider name. For example, a provider reported as
            // "ds_EMAIL" satisfies DSEmail. An empty list gives false for every non-default type.
            return supportedSignatureProviders.Exists(asp => String.Equals(asp.SignatureProviderName, providerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reacts to configuration changes.
        /// </summary>
        /// <param name="oldConfiguration"></param>
        /// <param name="isValid"></param>
        /// <param name="updateExternals"></param>
        protected override void OnConfigurationUpdated(Configuration oldConfiguration, bool isValid, bool updateExternals)
        {
            // The metadata cache is rebuilt only when the vault's metadata structure version
            // differs from the one stored by StartApplication.
            if (VaultMetaDataStructureVersionID != PermanentVault.GetMetadataStructureVersionID())
            {
                this.ReinitializeMetadataStructureCache(PermanentVault);
            }

            if (IsValid(PermanentVault))
            {
                // A changed DocuSign user ID, or a switch between the demo and live environment,
                // discards the cached tokens, refreshes them, and calls GetAzureConfiguration with
                // true.
                if (oldConfiguration.DocuSign_UserId != Configuration.DocuSign_UserId ||
                    oldConfiguration.AdvancedConf.DocuSign_Use_Demo_Environment != Configuration.AdvancedConf.DocuSign_Use_Demo_Environment)
                {
                    this.DocuSignTokens = null;
                    this.RefreshTokens(null);
                    GetAzureConfiguration(true);
                }

                // The workflow list is compared by reference. When the configuration object holds
                // a different list, every per-workflow dictionary is rebuilt from it.
                if (oldConfiguration.DocuSign_Workflow_Conf != Configuration.DocuSign_Workflow_Conf)
                {
                    GetAllWorkflowConfigurations();
                }

                SuccessfullyStarted = true;
            }
            else
            {
                SuccessfullyStarted = false;
            }

            // The broadcast is sent whether or not the configuration is valid, so other servers
            // reload it in either case.
            SendBroadcastConfigurationChange();
        }

        /// <summary>
        /// Determines whether the server has been successfully started and initialized.
        /// </summary>
        private bool SuccessfullyStarted { get; set; }

        /// <summary>
        /// Determines license status.
        /// </summary>
        public bool IsLicenseValid { get; set; }

        private MFDocuSign MFDocuSign { get; set; }

        private MFObjectIDRange objectRange { get; set; }

        private Dictionary<string, MFDocuSign> AdditionalMFDocuSign { get; set; }

        private AzureConfiguration azureConfiguration { get; set; }

        public DocuSignTokens DocuSignTokens { get; set; }

        /// <summary>
        /// Overrides the base one.
		/// This enables the use of the Configurations(v3) class to look after the app's configuration.
        /// </summary>
        /// <returns></returns>
        protected override SecureConfigurationManager<Configuration> GetConfigurationManager()
        {
            // Enable use of the Configurations(v3) class as the configuration management store. 
            return new SecureConfigurationManager<Configuration>
                (
                    applicationId: "DocuSignVaultApp",
                    configurationId: "Config",
                    minimumRequiredConfigurationAccess: MFiles.VAF.Configuration.SecurityAttribute.UserLevel.ConfigurationAdministrator,
                    resourceManager: null // This app doesn't currently support multiple languages, so omitting this.
                );
        }

        /// <summary>
        /// Confirms the API connection.
        /// </summary>
        /// <returns></returns>
        public string ConfirmDocuSignApiConnection()
        {
            // Returns an empty string on success and readable error text otherwise. Callers treat
            // any non-empty result as a failed connection. The RefreshTokens(null) call here is
            // the same one OpenSenderView uses to return from user tokens to integration tokens.
            string error;
            try
            {
                this.RefreshTokens(null);

                if(string.IsNullOrWhiteSpace( this.DocuSignTokens?.AccessToken ) )
                {
                    error = "Access token is not available";
                }
                else
                {
                    return "";
                }
            }
            catch (ApiException ex)
            {
                // ApiException text is prefixed with DocuSign's error code before translation. For
                // example, code 401 becomes "401:" followed by the message.
                string errorMessage = $"{ex.ErrorCode}:{ex.Message}";
                error = DocuSignAuthorization.UserReadableErrorMessage(errorMessage);
            }
            catch (Exception ex)
            { 
                error = DocuSignAuthorization.UserReadableErrorMessage(ex.Message);
            }

            return error;
        }

        /// <summary>
        /// Admin dashboards.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public override string GetDashboardContent(IConfigurationRequestContext context)
        {
            // The connection is tested on every dashboard render. With the refresh interval below,
            // this refreshes tokens repeatedly while the dashboard stays open.
            string apiConnectionError = ConfirmDocuSignApiConnection();

            var div = new StatusDashboard
            {
                RefreshInterval = 5, // Refresh every 5 seconds
                ShowUserErrors = true
            };

            // Add app description
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var aboutPanel = new DashboardPanel()
            {
                InnerContent = new DashboardCustomContent("<h1>M-Files for DocuSign v." + version + "</h1>This application integrates DocuSign and M-Files.<br/>" +
                                                            "Allowing vault users to send documents from M-Files to DocuSign and request recipients to complete an action, such as signing the document, in DocuSign.<br/>" +
                                                            "When a vault user sends a document for signing, the recipients get an email notification from DocuSign.<br/>" +
                                                            "The document and its metadata, such as the status, are updated in M-Files when a recipient completes an action in DocuSign.")
            };

            // Add DocuSign authentication button
            div.Contents.Add(aboutPanel);

            // The panel shows the connection error, if there is one, and a button bound to the
            // command whose handler StartApplication installs.
            var authenticationPanel = DocuSignDashboardHelper.GetAuthenticationPanel(apiConnectionError, cmdHeaderButtonCommandAuthenticate);
            div.Contents.Add(authenticationPanel);

            // Add brand panel
            string uri = "https://www.docusign.com/";
            var brandPanel = new DashboardPanel()
            {
                InnerContent = new DashboardCustomContent("<a href='" + uri + "' target='_New'>" +
                                                            "<h1>DocuSign</h1>" +
                                                            "The way the world agrees&trade;<br/>" + uri + "</a>")
            };

            div.Contents.Add(brandPanel);

            return DashboardHelper.ToXmlString(div.Contents, false);
        }

        /// <summary>
        /// Overrides base method to make an adjustment to the configuration before it's processed.
        /// </summary>
        /// <param name="vault"></param>
        protected override void PopulateConfigurationObjects(Vault vault)
        {
            try
            {
                // Upgrades the stored configuration JSON before the base class parses it, and
                // saves it back only if the text changed. JObject.ToString re-indents the text, so
                // a configuration stored in another layout is rewritten once even when neither
                // obsolete field is present. Any exception, such as JObject.Parse rejecting the
                // text, is swallowed, and the base method loads whatever is stored.
                string originalConfigurationJson = ConfManager.LoadText(vault);
                string updateConfigurationJson = UpgradeConfigurations(originalConfigurationJson);
                if (originalConfigurationJson != updateConfigurationJson)
                {
                    ConfManager.Save(vault, updateConfigurationJson);
                }
            }
            catch (Exception)
            {
            }
            base.PopulateConfigurationObjects(vault);
        }

        /// <summary>
        ///  Method is called when the server application starts.
        /// </summary>
        /// <param name="vault"></param>
        protected override void InitializeApplication(Vault vault)
        {
            try
            {
                // Installs the UIext.zip package from the working directory. An "already exists"
                // error from an earlier install is expected on restart and is not logged. A
                // missing file is logged, and startup continues.
                string path = "UIext.zip";
                if (File.Exists(path))
                {
                    vault.CustomApplicationManagementOperations.InstallCustomApplication(path);
                }
                else
                {
                    SysUtils.ReportErrorToEventLog("File: " + path + " does not exist.");
                }
            }
            catch (Exception e)
            {
                if (!MFUtils.IsMFilesAlreadyExistsError(e))
                {
                    SysUtils.ReportErrorToEventLog(e.Message);
                }
            }
            base.InitializeApplication(vault);
        }

        /// <summary>
        /// Removes obsolete credential settings from the configuration.
        /// </summary>
        /// <param name="configJson"></param>
        /// <returns></returns>
        public static string UpgradeConfigurations(string configJson)
        {
            // Removes the obsolete username and password fields if present; the ?. makes an absent
            // field a no-op. Example: {"DocuSign_UserId":"x","DocuSign_Password":"y"} becomes an
            // indented object holding only DocuSign_UserId. Invalid JSON throws from
            // JObject.Parse.
            JObject config = JObject.Parse(configJson);
            config.Property("DocuSign_Username")?.Remove();
            config.Property("DocuSign_Password")?.Remove();
            return config.ToString();
        }

        /// <summary>
        /// Overrides the base one.
        /// </summary>
        /// <returns></returns>
        public override IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
        {
            // Adds the authentication command to the base class's commands, so the dashboard
            // button can invoke it.
            return new List<CustomDomainCommand>(base.GetCommands(context))
            {
                cmdHeaderButtonCommandAuthenticate
            };
        }

        public OAuth.UserInfo.Account GetAccount()
        {
            // Reads the user info for the current access token and returns its first account, or
            // null when there is none. DocuSignTokens must already have been refreshed.
            // OpenSenderView uses the returned AccountId both for the user lookup and for the
            // envelope.
            var client = new DocuSignClient(DocuSignTokens.AccountBaseUri);
            var userInfo = client.GetUserInfo(DocuSignTokens.AccessToken);
            return userInfo.Accounts.FirstOrDefault();
        }

        public override void SetAuthenticationData(string authenticationData)
        {
            base.SetAuthenticationData(authenticationData);
        }

        public override void SetApplicationLicense(string license)
        {
            // Valid and trial statuses keep the application licensed. Every other status, grace
            // period included, clears IsLicenseValid. CheckDocuSignLicenseStatusChanges, by
            // contrast, accepts grace period.
            if (base.License != null)
            {
                base.License.Load(license, this.PermanentVault, false);
            }

            switch (base.License.LicenseStatus)
            {
                case MFApplicationLicenseStatus.MFApplicationLicenseStatusValid:
                    SysUtils.ReportInfoToEventLog("Application is licensed.");
                    IsLicenseValid = true;
                    break;
                case MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial:
                    SysUtils.ReportToEventLog("Application is running in a trial mode.", System.Diagnostics.EventLogEntryType.Warning);
                    IsLicenseValid = true;
                    break;
                default:
                    SysUtils.ReportToEventLog(string.Format("Application is in an unexpected state: {0}.", base.License.LicenseStatus), System.Diagnostics.EventLogEntryType.Error);
                    IsLicenseValid = false;
                    break;
            }

        }

        protected override void StartApplication()
        {
            try
            {
                // Stores the metadata structure version so that OnConfigurationUpdated can detect
                // later changes and rebuild the cache.
                VaultMetaDataStructureVersionID = PermanentVault.GetMetadataStructureVersionID();

                // Startup order: license check, then vault validation, which builds the workflow
                // dictionaries and loads objectRange only when the configuration is valid. After
                // that come the debug flag, the signature type value list and the command handler.
                CheckDocuSignLicenseStatusChanges();

                // Validate vault configuration
                ValidateVault();

                Helper.debug = base.Configuration.AdvancedConf.DocuSign_Write_Debug_Information;

                CreateSignatureTypeValueList();

                // Create new authentication data method.
                cmdHeaderButtonCommandAuthenticate.ID = "cmdButtonCommand__Authenticate";
                // Runs when an administrator presses the dashboard authenticate button. It builds
                // an authorization-only OAuth request from the Azure configuration and returns it
                // as a directive. An error is only logged, so the click then yields no directive.
                cmdHeaderButtonCommandAuthenticate.Execute = (c, o) =>
                {
                    try
                    {
                        var authDir = new AuthenticateUser();

                        var config = GetAzureConfiguration(false);

                        MFiles.VAF.Configuration.Domain.AuthenticationRequest opts = new MFiles.VAF.Configuration.Domain.AuthenticationRequest()
                        {
                            // The permanent vault is always used, so we can use the common tenant.
                            AccountIdentifier = "common",
                            RepositoryId = MFiles.VAF.Common.ApplicationDefinition.Guid.ToString(),
                            Name = "DocuSign.Authentication",
                            AssemblyName = "MFiles.AuthenticationProviders.OAuth",
                            IsDefault = true,
                            IsScopeIndependent = false,
                            Configuration = new Dictionary<string, string>
                            {
                                { "AuthorizationOnly", "true" },
                                { "AuthorizationEndpoint", config.AuthorizationEndpoint },
                                { "ClientID", config.ClientId },
                                { "RedirectUri", config.RedirectUri },
                                { "Scope", config.Scope }
                            }
                        };

                        authDir.AuthenticationOptions.Add(opts);
                        o.Directives.Add(authDir);
                    }
                    catch(Exception e)
                    {
                        SysUtils.ReportToEventLog($"The authentication directive failed: \n\n{e}", System.Diagnostics.EventLogEntryType.Error);
                    }
                };
            }
            catch (Exception e)
            {
                // Any startup failure is logged with the vault name and GUID. The application
                // keeps running, possibly without dictionaries or an object range.
                SysUtils.ReportErrorMessageToEventLog($"Vault application failed to start correctly in vault {PermanentVault.Name} {PermanentVault.GetGUID()}. " +
                    $"See preceding errors for details. For more information, contact your M-Files administrator.", e);
            }
        }

        /// <summary>
        /// Re-evaluates the license. Grace period, trial and valid are acceptable. This method only
        /// ever clears IsLicenseValid; a later acceptable status does not set it back to true here.
        /// </summary>
        public void CheckDocuSignLicenseStatusChanges()
        {
            // Check license periodically - this also disables network action
            License.Evaluate(PermanentVault, true);
            if (License.LicenseStatus != MFApplicationLicenseStatus.MFApplicationLicenseStatusGracePeriod && License.LicenseStatus != MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial && License.LicenseStatus != MFApplicationLicenseStatus.MFApplicationLicenseStatusValid)
            {
                SysUtils.ReportToEventLog(string.Format("Application is in an unexpected state: {0}.", License.LicenseStatus), System.Diagnostics.EventLogEntryType.Error);
                IsLicenseValid = false;
            }
        }

        /// <summary>
        /// Returns the QuickSendAndSignVisibilityConf for quick send and sign button.
        /// </summary>
        /// <param name="env"></param>
        /// <returns></returns>
        [VaultExtensionMethod("GetButtonConfiguration", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        private string GetButtonConfiguration(EventHandlerEnvironment env)
        {
            // Returns a JSON array of three booleans in fixed order: quick send enabled, edit
            // permission required, and whether the server version matches the one built below.
            // Example output: [true,false,false]. The position of each value is the contract with
            // the caller.
            bool quick_send_enabled = Configuration.QuickSendAndSignPropConf.DocuSign_Quick_Send_and_Sign_Enabled;
            bool show_only_with_edit_permission = Configuration.QuickSendAndSignPropConf.QuickSendAndSignRestrictionPropConf.DocuSign_Show_Only_With_Edit_Permission_Enabled;
            MFilesVersionClass major24_2 = new MFilesVersionClass
            {
                Major = 24,
                Minor = 2,
                Build = 13419
            };
            // CompareTo(...) == 0 means an exact match on the major, minor and build values set
            // above. Any other server version, older or newer, gives false.
            bool bVersionMatch = ((IMFilesVersion)PermanentVault.GetServerVersionOfVault()).CompareTo(major24_2) == 0;
            return JsonConvert.SerializeObject(new List<bool> { quick_send_enabled, show_only_with_edit_permission, bVersionMatch });
        }

        /// <summary>
        /// Returns the valid workflow states for enabling quick send and sign.
        /// </summary>
        /// <param name="env"></param>
        /// <returns></returns>
        [VaultExtensionMethod("GetWorkflowStatesConfiguration", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        private string GetWorkflowStatesConfiguration(EventHandlerEnvironment env)
        {
            // Serializes the configured allowed state IDs as a JSON integer array. For example,
            // two states 101 and 102 give [101,102], and an empty configuration gives [].
            List<int> allowedStates = new List<int>();

            foreach (QuickSendAndSignVisibilityConf.AllowedWorkflowState workflowState in Configuration.QuickSendAndSignPropConf.QuickSendAndSignRestrictionPropConf.AllowedStates)
            {
                int state = (int)workflowState.DocuSign_Enabled_Workflow_State;
                allowedStates.Add(state);
            }

            return JsonConvert.SerializeObject(allowedStates);
        }

        /// <summary>
        /// Returns the valid object types for enabling quick send and sign.
        /// </summary>
        /// <param name="env"></param>
        /// <returns></returns>
        [VaultExtensionMethod("GetObjectTypesConfiguration", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        private string GetObjectTypesConfiguration(EventHandlerEnvironment env)
        {
            // Serializes the configured object type IDs the same way. An empty configuration gives
            // [].
            List<int> allowedTypes = new List<int>();

            foreach (QuickSendAndSignVisibilityConf.AllowedType objectTypes in Configuration.QuickSendAndSignPropConf.QuickSendAndSignRestrictionPropConf.AllowedObjectTypes)
            {
                int type = (int)objectTypes.DocuSign_Enabled_Type;
                allowedTypes.Add(type);
            }

            return JsonConvert.SerializeObject(allowedTypes);
        }

        /// <summary>
        /// Creates DocuSign Envelope.
        /// </summary>
        /// <param name="objVersionAndProperties"> Object version and properties. </param>
        /// <param name="accountId"> Account ID. </param>
        /// <param name="envelopeId"> Returns envelope ID. </param>
        /// <returns></returns>
        private string CreateEnvelope(ObjectVersionAndProperties objVersionAndProperties, string accountId, ref string envelopeId, ref string statusChanged)
        {
            // Only files with a pdf extension (any letter case) whose title differs from the
            // configured summary document name are sent. If none remain, an informational error is
            // raised before DocuSign is contacted.
            var mfDocs = new List<MFDocuSignObjectFile>();
            foreach (ObjectFile objFile in objVersionAndProperties.VersionData.Files)
            {
                if (objFile.Extension.ToLower() == "pdf" && objFile.Title != Configuration.AdvancedConf.DocuSign_Summary_Document_Name)
                {
                    // Don't sent already existing summary document
                    mfDocs.Add(new MFDocuSignObjectFile(objFile));
                }
            }
            if (mfDocs.Count == 0)
            {
                throw new InformationalException("The object does not contain any PDF documents to be sent for signing.");
            }

            using MFDocuSignDocumentsOutgoing mfDocuments = new MFDocuSignDocumentsOutgoing(this.PermanentVault, mfDocs, DirectoryPath, Configuration);

            // The outgoing documents are disposed when the method ends, through the using
            // declaration above. MFDocuSign.CreateEnvelope fills envelopeId and statusChanged by
            // ref and returns the string that OpenSenderView hands back to its caller.
            List<DocuSign.eSign.Model.Document> docList = mfDocuments.ToDocuSignDocuments();
            return this.MFDocuSign.CreateEnvelope(docList, accountId, GetDocuSignMessage(objVersionAndProperties.Properties), GetDocuSignBodyMessage(objVersionAndProperties.Properties),
                ref envelopeId, ref statusChanged);
        }

        /// <summary>
        /// Event handler method for quick send and sign.
        /// </summary>
        /// <param name="env">The environment.
        /// The only input parameter value env.Input is a string array as a JSON containing three string values objId, objType, and objVersion. </param>
        /// <returns>  </returns>
        [VaultExtensionMethod("OpenSenderView", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        private string OpenSenderView(EventHandlerEnvironment env)
        {
            // Checks run in this order: application license, then the user's edit license when
            // configured, then the DocuSign connection. Each failure throws an
            // InformationalException that is shown to the user.
            if (!IsLicenseValid)
            {
                throw new InformationalException("The DocuSign vault application license is in an invalid state. Please check the license status.");
            }

            if (Configuration.QuickSendAndSignPropConf.QuickSendAndSignRestrictionPropConf.DocuSign_Show_Only_With_Edit_Permission_Enabled && !env.CurrentUserSessionInfo.LicenseAllowsModifications)
            {
                throw new InformationalException("The user license does not allow sending because edit permission is needed. Please check user license type.");
            }

            string connectionErrorMsg = ConfirmDocuSignApiConnection();

            if (!String.IsNullOrEmpty(connectionErrorMsg))
            {
                throw new InformationalException("The document can't be sent for signing because the connection to DocuSign can't be established.\n\n" + connectionErrorMsg + ". \nPlease contact your M-Files administrator.");
            }

            string userNameEmailDisplayed;
            ObjectVersionAndProperties objVersionAndProperties;
            ObjVerEx objVerEx;

            try
            {
                // env.Input is a JSON array of three numeric strings, passed by position to
                // ObjVerEx as type, ID and version. For example, ["0","125","3"] selects version 3
                // of object 125 of type 0. Any non-informational failure in this block is logged
                // and an empty string is returned instead of an exception.
                userNameEmailDisplayed = VaultHelper.GetEmailForCurrentUser(env);

                // This is the only input parameter of event handler
                string[] objTypeIdVersion = JsonConvert.DeserializeObject<string[]>(env.Input);

                // Create an ObjVerEx object.
                objVerEx = new ObjVerEx(env.Vault, Convert.ToInt32(objTypeIdVersion[0]), Convert.ToInt32(objTypeIdVersion[1]), Convert.ToInt32(objTypeIdVersion[2]));

                // Read the object in the current user's session so that the user's permissions apply.
                objVersionAndProperties = env.Vault.ObjectOperations.GetObjectVersionAndProperties(objVerEx.ObjVer, false);

                if (env.Vault.ObjectOperations.IsObjectCheckedOut(objVerEx.ObjID))
                {
                    throw new InformationalException("The document can't be sent for signing because it is checked out.");
                }
            }
            catch (InformationalException)
            {
                throw;
            }
            catch (Exception)
            {
                SysUtils.ReportErrorToEventLog("The document can't be sent for signing because M-Files doesn't know which file to send. If the issue continues, contact your M-Files administrator.");
                return "";
            }

            // Objects already in a configured DocuSign workflow must be sent through that
            // workflow, so quick send rejects them.
            PropertyValue wfProp = objVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow);
            if (wfProp != null && !wfProp.Value.IsNULL() && allWorkflowIDs.Contains(wfProp.Value.GetLookupID()))
            {
                throw new InformationalException("The document is part of existing DocuSign workflow. If you want to send for signing please remove DocuSign workflow from the document or use the Send and Sign with Workflow. For more information, contact your M-Files administrator.");
            }

            PropertyValue envelopeIdProp = objVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID);
            // A non-empty envelope ID means the object was already sent. The user must clear it
            // before resending.
            if (envelopeIdProp != null && !envelopeIdProp.Value.IsNULL() && !String.IsNullOrEmpty(envelopeIdProp.Value.DisplayValue))
            {                
                throw new InformationalException("The document Envelope ID is filled already. If you want to resend for signing please remove the current Envelope ID. For more information, contact your M-Files administrator.");
            }

            string accountId = GetAccount().AccountId;
            string userId = "";
            bool bQuickSend = false;
            
            // Four outcomes. When sending is forced to the integration account, the user is not
            // looked up. Otherwise the user is looked up by email: if they can send, their
            // delegated tokens are used. If they can't, the integration account is used only when
            // that fallback is enabled. Without the fallback, the error message depends on whether
            // a DocuSign user ID was found.
            if (!Configuration.QuickSendAndSignPropConf.DocuSign_Force_Integration_Account_Sending)
            {
                bQuickSend = this.UserCanQuickSend(accountId, userNameEmailDisplayed, ref userId);
                if (!bQuickSend && !Configuration.QuickSendAndSignPropConf.DocuSign_Default_Integration_Account_Sending_Enabled)
                {
                    if (String.IsNullOrEmpty(userId))
                    {
                        throw new InformationalException("The document can't be sent for signing because you have no DocuSign account, and you're not allowed to use the integration user account for sending.");
                    }
                    else
                    {
                        throw new InformationalException("The document can't be sent for signing. Your DocuSign account doesn't have permissions to send, and you're not allowed to use the integration user account for sending.");
                    }
                }
            }

            string consentUrl = "";

            try
            {
                if (bQuickSend)
                {
                    // Refreshing of the delegate token.
                    this.RefreshTokens(userId);
                }

                string envelopeId = "";
                string statusChanged = "";

                // statusChanged comes back from DocuSign and is written as the latest change time.
                // The sender's full name is stored only when sending as the user.
                consentUrl = CreateEnvelope(objVersionAndProperties, accountId, ref envelopeId, ref statusChanged);                

                // A metadata failure after the envelope has been created is only logged, because
                // the envelope already exists in DocuSign. The method still returns the URL.
                try
                {
                    UpdateState(this.PermanentVault, objVersionAndProperties, envelopeId, "created", statusChanged, bQuickSend ? VaultHelper.GetFullNameForCurrentUser(env) : "");
                }
                catch (Exception e)
                {
                    SysUtils.ReportErrorMessageToEventLog("The document metadata couldn't be updated after the document was sent for signing. If the issue continues, contact your M-Files administrator.\n", e);
                }
            }
            catch (InformationalException e)
            {
                // A consent_required error does not fail the request. The caller receives a
                // consent URL so the user can approve access and then send again.
                if (e.Message.Contains("consent_required"))
                {
                    SysUtils.ReportErrorMessageToEventLog("To continue, you must first get approval to send documents for signing. To do this, click OK and enter your DocuSign credentials. Then, send with DocuSign again.\n", e);
                    consentUrl = this.BuildConsentUrl();
                }
                else
                {
                    throw;
                }
            }
            catch (Exception e)
            {
                if (e.Message.Contains("consent_required"))
                {
                    SysUtils.ReportErrorMessageToEventLog("To continue, you must first get approval to send documents for signing. To do this, click OK and enter your DocuSign credentials. Then, send with DocuSign again.\n", e);
                    consentUrl = this.BuildConsentUrl();
                }
                else
                {
                    string userImpersonationAddon = "";
                    if (bQuickSend)
                    {
                        userImpersonationAddon = " on behalf of " + userNameEmailDisplayed;
                    }
                    SysUtils.ReportErrorMessageToEventLog("The document can't be sent for signing with the integration user account" + userImpersonationAddon + ". If the issue continues, contact your M - Files administrator.\n", e);
                    throw;
                }
            }
            finally
            {
                // Tokens are switched back to the integration account after sending as a user, on
                // success or failure, because every other operation of this application uses the
                // same DocuSignTokens.
                if (bQuickSend)
                {
                    // Refreshing of the master account token.
                    this.RefreshTokens(null);
                }
            }

            return consentUrl;
        }

        /// <summary>
        /// Fetches signatures.
        /// </summary>
        public void FetchDocuSignSignatureChanges()
        {
            // TryEnter without a timeout returns at once when another fetch holds the lock. The
            // overlapping call logs a generic error and does nothing else.
            if (Monitor.TryEnter(LockFetchChanges))
            {
                try
                {
                    if (!Configuration.AdvancedConf.DocuSign_Fetch_Signed_Documents)
                    {
                        return;
                    }

                    if (!IsLicenseValid)
                    {
                        return;
                    }

                    string connectionErrorMsg = this.ConfirmDocuSignApiConnection();

                    if (!String.IsNullOrEmpty(connectionErrorMsg))
                    {
                        SysUtils.ReportErrorToEventLog("The DocuSign API connection couldn't be set up.\n\n" + connectionErrorMsg);
                        return;
                    }
                    
                    bool isUpdateNeeded = true;
                    // ObjectsSentForSigning sets isUpdateNeeded to true after a complete search.
                    // It sets it to false after a truncated search that used only the returned
                    // results, or after a truncated segment search. Only true allows the stored
                    // range to be narrowed below.
                    var envelopeObjectDictionary = ObjectsSentForSigning(ref isUpdateNeeded); // < null/empty if no relevant checked in yet

                    // Retrieve fills three rate-limit values (limit, remaining, next reset time),
                    // which are logged after processing.
                    string[] limits = new string[3];

                    if (envelopeObjectDictionary.Any())
                    {
                        List<MFDocuSignDocumentsIncoming> mfDocsAllPerEnvelope = new List<MFDocuSignDocumentsIncoming>();
                        List<string> voidedEnvelopeList = new List<string>();
                        bool bGetEnvelope = false;
                        try
                        {
                            // Retrieve returns the incoming documents for each envelope and fills
                            // voidedEnvelopeList with envelope IDs that are then marked as
                            // removed. A null result skips uploading. Envelopes that were already
                            // fetched are still logged at the end.
                            mfDocsAllPerEnvelope = this.MFDocuSign.Retrieve(envelopeObjectDictionary, Configuration, allWorkflowIDs.ToArray(), allSentForSigningStateIDs.ToArray(), ref voidedEnvelopeList, ref limits);
                            if (mfDocsAllPerEnvelope != null)
                            {
                                bGetEnvelope = true;
                            }
                        }
                        catch (Exception e) // We can continue handling the fetched envelopes even if the last operation fails
                        {
                            SysUtils.ReportErrorMessageToEventLog("The envelope status couldn't be updated from DocuSign to the vault " + PermanentVault.Name + " " + PermanentVault.GetGUID() + ". If the issue continues, contact your M-Files administrator.\n", e);
                            foreach (MFDocuSignDocumentsIncoming mfDocs in mfDocsAllPerEnvelope)
                            {
                                mfDocs.Dispose();
                            }
                        }

                        if (bGetEnvelope)
                        { 
                            // Upload failures are counted so the log doesn't flood. Failures 0, 1
                            // and 2 are logged in detail, the fourth (count 3) writes one summary
                            // line, and later ones are only counted. One failing envelope does not
                            // stop the others.
                            int iNbFailed = 0;
                            int iCountRep = 3;
                            foreach (MFDocuSignDocumentsIncoming mfDocs in mfDocsAllPerEnvelope)
                            {
                                try
                                {
                                    UploadToMFiles(mfDocs, envelopeObjectDictionary[mfDocs.Envelope.EnvelopeId], PermanentVault, false);
                                }
                                catch (Exception e)
                                {
                                    if (iNbFailed == iCountRep)
                                    {
                                        SysUtils.ReportErrorToEventLog("Some files couldn't be uploaded. Only the first three of these files are shown in the log. For more information, see the previous log messages.");
                                    }
                                    else if (iNbFailed < iCountRep)
                                    {
                                        SysUtils.ReportErrorMessageToEventLog("The envelope " + mfDocs.Envelope.EnvelopeId + " for " + Helper.ObjVerToString(envelopeObjectDictionary[mfDocs.Envelope.EnvelopeId].ObjVer) + " couldn't be uploaded.\n", e);
                                    }
                                    iNbFailed++;
                                }
                            }
                            // Every incoming document set is disposed after all uploads are done,
                            // including sets whose upload failed.
                            foreach (MFDocuSignDocumentsIncoming mfDocs in mfDocsAllPerEnvelope)
                            {
                                mfDocs.Dispose();
                            }
                            foreach (string shortExpVoidEnvelopeId in voidedEnvelopeList)
                            {
                                // Each listed envelope gets status "removed" with the current
                                // local time. UpdateState writes only to objects outside the
                                // configured DocuSign workflows.
                                UpdateState(PermanentVault, envelopeObjectDictionary[shortExpVoidEnvelopeId], "", "removed", DateTime.Now.ToString(), "");                                
                            }
                            Helper.ReportInfoToEventLog(string.Format("DocuSign API query statuses are \"query limit\": {0},  \"queries remaining\": {1}, \"next reset time\": {2}.", limits[0], limits[1], limits[2]));
                        }
                        // After a complete search, the stored range shrinks to the lowest and
                        // highest object IDs still pending. It never widens here;
                        // BeforeCheckInChanges widens it on send. Example: stored 100..900,
                        // pending objects 150 and 700, so the stored range becomes 150..700.
                        if (isUpdateNeeded)
                        {
                            var docInfoList = envelopeObjectDictionary.Values.ToList();

                            docInfoList.Sort(delegate (ObjectVersionAndProperties a, ObjectVersionAndProperties b) { return a.ObjVer.ID.CompareTo(b.ObjVer.ID); });

                            if (docInfoList[0].ObjVer.ID > objectRange.ObjectRange.DocuSign_Object_Min_Value)
                            {
                                objectRange.ObjectRange.DocuSign_Object_Min_Value = docInfoList[0].ObjVer.ID;
                                objectRange.NamedValues.Save(PermanentVault, objectRange.ObjectRange);
                            }

                            if (docInfoList[docInfoList.Count - 1].ObjVer.ID < objectRange.ObjectRange.DocuSign_Object_Max_Value)
                            {
                                objectRange.ObjectRange.DocuSign_Object_Max_Value = docInfoList[docInfoList.Count - 1].ObjVer.ID;
                                objectRange.NamedValues.Save(PermanentVault, objectRange.ObjectRange);
                            }
                        }

                        // Logs the envelope IDs joined by ", ". Aggregate needs at least one key,
                        // which the Any() check above guarantees.
                        SysUtils.ReportInfoToEventLog(string.Format("Changes to the following DocuSign envelopes were requested: {0}",
                            envelopeObjectDictionary.Keys.Aggregate((current, next) => current + ", " + next)));
                    }
                }
                catch (InformationalException e)
                {
                    SysUtils.ReportErrorToEventLog(e);
                }
                catch (Exception e)
                {
                    SysUtils.ReportErrorMessageToEventLog("An unexpected error occurred. If the issue persists, contact your M-Files administrator.\n", e);
                }
                finally
                {
                    Monitor.Exit(LockFetchChanges);
                }
            }
            else
            {
                // Reached when another fetch is still running, for example when a recurring task
                // overlaps a long fetch.
                SysUtils.ReportErrorToEventLog("An unexpected error occurred. If the issue persists, contact your M-Files administrator.");
            }
        }

        /// <summary>
        /// Before check-in event handler.
        /// </summary>
        /// <param name="env"></param>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges)]
        public void BeforeCheckInChanges(EventHandlerEnvironment env)
        {
            try
            {
                bool sendOperation = false;
                bool voidOperation = false;

                var objVersionAndProperties = env.Vault.ObjectOperations.GetObjectVersionAndProperties(env.ObjVer, false);

                PropertyValue wfProp = objVersionAndProperties.Properties.GetProperty( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow);

                PropertyValue valueProp = objVersionAndProperties.Properties.GetProperty( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);

                // Check if workflow is configured...
                if (wfProp != null && !wfProp.Value.IsNULL() && valueProp != null && !valueProp.Value.IsNULL())
                {
                    // For each configured workflow matching the object's workflow, the state
                    // lookup ID is compared with the send ID and the void ID. Voiding is skipped
                    // when the stored DocuSign status is already final, such as completed.
                    foreach (WorkflowConfiguration wf in Configuration.DocuSign_Workflow_Conf)
                    {
                        if (wfProp.Value.GetLookupID() == wf.MF_WF_DocuSign.ID)
                        {
                            int DocuSignUnsigned = wf.MF_SC_DocuSign_Unsigned_SentForSigning.ID;
                            int DocuSignVoid = wf.MF_SC_DocuSign_SentForSigning_VoidSigning.ID;

                            if (valueProp.Value.GetLookupID() == DocuSignUnsigned)
                            {
                                sendOperation = true;
                            }

                            if (valueProp.Value.GetLookupID() == DocuSignVoid)
                            {
                                if (objVersionAndProperties.Properties.TryGetProperty( Configuration.MF_PD_DocuSign_Status.ID, out PropertyValue statusProp) && !statusProp.Value.IsNULL() && MFDocuSign.FinalState(statusProp.GetValueAsUnlocalizedText()))
                                {
                                    // Do nothing, final state, voiding not needed.
                                }
                                else
                                {
                                    voidOperation = true;
                                }
                            }
                        }
                    }
                }

                // The license and the connection are checked only when this check-in actually
                // sends or voids. Ordinary check-ins are never blocked by DocuSign problems.
                if (!IsLicenseValid && (voidOperation || sendOperation))
                {
                    throw new InformationalException("The DocuSign vault application license is in an invalid state. Please check the license status.");
                }

                if (voidOperation || sendOperation)
                {
                    string connectionErrorMsg = this.ConfirmDocuSignApiConnection();

                    if (!String.IsNullOrEmpty(connectionErrorMsg))
                    {
                        throw new InformationalException("The DocuSign API connection couldn't be set up.\n\n" + connectionErrorMsg + ". \nFor more information, contact your M-Files administrator.");
                    }
                }

                if (voidOperation)
                {
                    string envelopeId = objVersionAndProperties.Properties.GetProperty((int)Configuration.MF_PD_DocuSign_Envelope).GetValueAsUnlocalizedText();

                    string voidSigningMessage;
                    try
                    {
                        // Any exception while reading the void message property falls back to the
                        // configured default message. An empty message falls back as well, two
                        // lines below.
                        voidSigningMessage = objVersionAndProperties.Properties.GetProperty((int)Configuration.AdvancedPropConf.MF_PD_DocuSign_Void_Signing_Message).Value.GetValueAsUnlocalizedText();
                    }
                    catch
                    {
                        voidSigningMessage = Configuration.AdvancedConf.DocuSign_Void_Signing_Message_Default;
                    }

                    if (String.IsNullOrEmpty(voidSigningMessage))
                    {
                        voidSigningMessage = Configuration.AdvancedConf.DocuSign_Void_Signing_Message_Default;
                    }

                    // Voiding uses env.Vault, the event's vault, and the object version being
                    // checked in.
                    MFDocuSign.voidSigningProcess(envelopeId, voidSigningMessage, objVersionAndProperties, env.Vault);
                }

                if (sendOperation)
                {
                    // Every file of the object is listed here, unlike quick send, which sends only
                    // PDFs.
                    var mfDocs = new List<MFDocuSignObjectFile>();

                    foreach (ObjectFile objFile in objVersionAndProperties.VersionData.Files)
                    {
                        mfDocs.Add(new MFDocuSignObjectFile(objFile));
                    }

                    // In the case of conflict of upload file names, upload file with M-Files internal file name
                    if (Configuration.AdvancedConf.DocuSign_Use_File_GUID_For_Replication)
                    {
                        // Builds a JSON object mapping each file's GUID to its file ID, for
                        // example {"<guid>":12}, and writes it into the mapping property. If the
                        // property is not present on the object, a new value for it is created and
                        // the addition is logged.
                        Dictionary<string, int> nameIdDictionaryToAdd = new Dictionary<string, int>();
                        foreach (ObjectFile objFile in objVersionAndProperties.VersionData.Files)
                        {
                            nameIdDictionaryToAdd.Add(objFile.FileGUID, objFile.ID);
                        }
                        PropertyValue fileIDMapping = null;
                        if (Helper.CheckPropertyValue(Configuration.AdvancedPropConf.MF_PD_DocuSign_FilesIDMapping))
                        {
                            fileIDMapping = objVersionAndProperties.Properties.GetProperty(Configuration.AdvancedPropConf.MF_PD_DocuSign_FilesIDMapping.ID);
                        }
                        if (fileIDMapping == null) // if mapping property not in object or no object class property
                        {
                            fileIDMapping = new PropertyValue();
                            fileIDMapping.PropertyDef = (int)Configuration.AdvancedPropConf.MF_PD_DocuSign_FilesIDMapping;
                            SysUtils.ReportInfoToEventLog("Property " + Configuration.AdvancedPropConf.MF_PD_DocuSign_FilesIDMapping.ToString() + " was added to document object " + env.ObjVer.ID + " (to avoid this message in the future, add this property to the whole class).");
                        }
                        fileIDMapping.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, JsonConvert.SerializeObject(nameIdDictionaryToAdd, Newtonsoft.Json.Formatting.None));
                        env.Vault.ObjectPropertyOperations.SetProperty(env.ObjVer, fileIDMapping);
                    }

                    // Check if there is previous file version so that the matching algorithm in GetNames(...) can work:
                    UpdateFileVersions(env.Vault, env.ObjVerEx, ref mfDocs);

                    var envelopePropValue = objVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID);

                    // A send is refused when the envelope property already holds a non-empty
                    // value.
                    if (envelopePropValue != null && !envelopePropValue.TypedValue.IsNULL() && envelopePropValue.TypedValue.Value.ToString() != "")
                    {
                        throw new InformationalException("The DocuSign envelope property has already been filled and the document has been sent for signing. For more information, contact your M-Files administrator.");
                    }

                    bool disableDSRouting = false;
                    MFIdentifier dsRoutingProperty = Configuration.AdvancedPropConf.MF_PD_DocuSign_DisableDocuSignRouting;

                    if (dsRoutingProperty?.ID != null)
                    {
                        // The routing flag is read as text and parsed as a boolean. A missing
                        // property or an unparsable value leaves it false and logs an info
                        // message.
                        if (!bool.TryParse(objVersionAndProperties.Properties.GetProperty(dsRoutingProperty.ID)?.TypedValue?.Value?.ToString(), out disableDSRouting))
                        {
                            SysUtils.ReportInfoToEventLog(string.Format("Property {0} is missing from document object {1}", dsRoutingProperty, env.ObjVer.ID));
                        }
                    }

                    // The signer group's position in the workflow's list. It increments for every
                    // group, including groups with no signers, so each group keeps the same number
                    // from one send to the next.
                    int signerGroupID = 0;
                    MFDocuSignSigners mfSigners = new MFDocuSignSigners(Configuration);
                    int workflowID = ((ObjectVersionWorkflowState)env.Vault.ObjectPropertyOperations.GetWorkflowState(env.ObjVer, false)).Workflow.Value.GetLookupID();
                    // Dynamic placeholders are held statically in MFTags, so they are cleared
                    // before any signers of this envelope are added.
                    MFTags.ClearAllDynamicPlaceholders();

                    // An empty list when no group of this workflow may see restricted documents.
                    var securitySignerGroupIds = new List<int>(); // null if the signers are not restricted by signer groups
                    if (allowedSignerGroupsDict.ContainsKey(workflowID))
                        securitySignerGroupIds = allowedSignerGroupsDict[workflowID];

                    var allSentSignerObjectsLookupsDict = new Dictionary<int, Lookups>();
                    bool accessCodeNeeded = false;

                    if (!allSignerGroupPropertyIDs.ContainsKey(workflowID))
                        throw new InformationalException($"Signer Group properties for Workflow ID:{workflowID} are missing for document object {env.ObjVer.ID}." +
                            " Please verify DocuSign vault app configuration and document properties. The given key was not present in the dictionary.");

                    // The first pass only decides whether any group that has signers uses
                    // access-code authentication. A single random code is then generated and
                    // passed to every group's AddSigners call.
                    foreach (int signerGroupCheckProperty in allSignerGroupPropertyIDs[workflowID])
                    {
                        var allSignerObjects = objVersionAndProperties.Properties.SearchForPropertyEx(signerGroupCheckProperty, true);
                        if (allSignerObjects != null && !allSignerObjects.Value.IsNULL() && allSignerObjects.Value.GetValueAsLookups().Count > 0)
                        {
                            if (signerGroupSignerAuthenticationProperties[workflowID][signerGroupCheckProperty] == RecipientAuthentication.AccessCode)
                            {
                                accessCodeNeeded = true;
                            }
                        }
                    }

                    int? newAccessCode = accessCodeNeeded ? GenerateAccessCode() : (int?)null;

                    // Check if there exists a valid signature type value in the EnvelopeSpecificSignatureType property. Override all others if yes.
                    bool isEnvelopeSpecificSignatureType = false;
                    SignatureType signatureTypeEnvelopeValue = SignatureType.DocuSignDefault;
                    MFIdentifier MF_PD_EnvelopeSpecificSignatureType = Configuration.MF_PD_EnvelopeSpecificSignatureType;
                    // An envelope-specific signature type on the object overrides the configured
                    // type of every group. The lookup item ID is cast directly to SignatureType,
                    // so the value list item IDs act as the enum's numeric values.
                    if (MF_PD_EnvelopeSpecificSignatureType != null)
                    {
                        PropertyValue signatureTypeProp = objVersionAndProperties.Properties.GetProperty((int)MF_PD_EnvelopeSpecificSignatureType);
                        if (signatureTypeProp?.Value.GetValueAsLookup() != null)
                        {
                            signatureTypeEnvelopeValue = (SignatureType)signatureTypeProp.Value.GetValueAsLookup().Item;
                            isEnvelopeSpecificSignatureType = true;
                        }
                    }

                    // The second pass adds the signers of each group that has any. It records the
                    // sent signer lookups by group property, and UpdatePropertiesAfterSend writes
                    // them as the pending signers.
                    foreach (int signerGroupProperty in allSignerGroupPropertyIDs[workflowID])
                    {
                        string signerGroupName = env.Vault.PropertyDefOperations.GetPropertyDef(signerGroupProperty).Name;

                        var allSignerObjects = objVersionAndProperties.Properties.SearchForPropertyEx(signerGroupProperty, true);
                        if (allSignerObjects != null && !allSignerObjects.Value.IsNULL() && allSignerObjects.Value.GetValueAsLookups().Count > 0)
                        {
                            SignatureType signatureTypeForAdd = signerGroupSignatureTypeProperties[workflowID][signerGroupProperty];
                            if (isEnvelopeSpecificSignatureType)
                            {
                                signatureTypeForAdd = signatureTypeEnvelopeValue;
                            }

                            mfSigners.AddSigners(env.Vault, allSignerObjects, signerGroupSignerAuthenticationProperties[workflowID][signerGroupProperty], signatureTypeForAdd, propertiesOfSigner[workflowID][signerGroupProperty], signerGroupID, disableDSRouting, newAccessCode, signerGroupName, signerGroupProperty);

                            Lookups dynamicSignersLookupsForSigner = new Lookups();
                            foreach (Lookup item in allSignerObjects.TypedValue.GetValueAsLookups())
                            {
                                dynamicSignersLookupsForSigner.Add(-1, item);
                            }
                            allSentSignerObjectsLookupsDict.Add(signerGroupProperty, dynamicSignersLookupsForSigner);
                        }
                        signerGroupID++;
                    }

                    // Complete file list with additional properties about file structure for restricted placeholder handling.
                    mfDocs.Sort((a, b) => a.Title.CompareTo(b.Title));

                    MFDocuSignDocumentsOutgoing mfDocuments = new MFDocuSignDocumentsOutgoing(env.Vault, mfDocs, DirectoryPath, Configuration);

                    List<DocuSign.eSign.Model.Document> docList;
                    try
                    {
                        // Files are taken for modification in place within this event handler.
                        // They are written back only if HidePlaceholders reports a change.
                        if (Configuration.AdvancedConf.DocuSign_Hide_Placeholders)
                        {
                            // The M-Files server might limit the number of checkouts per single transaction, causing DocuSign sending to fail when using many placeholders and PDF conversions. Modify the files in place to limit the number of checkouts/checkins to minimum.
                            var inPlaceFiles = env.CurrentSessionVault.ObjectFileOperations.GetFilesForModificationInEventHandler(objVersionAndProperties.ObjVer);
                            // If they are actually modified, including some unrelated static placeholders is okay.
                            if (mfDocuments.HidePlaceholders())
                            {
                                mfDocuments.UploadToMFiles(env.CurrentSessionVault, objVersionAndProperties.ObjVer, inPlaceFiles, Configuration);
                            }
                        }

                        docList = mfDocuments.ToDocuSignDocuments();
                        // Sends the envelope with the documents, signers, subject, body,
                        // restricted document IDs, allowed signer groups, ID verification flag, CC
                        // addresses and CC visibility, all read from the object's properties.
                        var envelopeSummary = this.MFDocuSign.Upload(mfDocuments, mfSigners,
                            GetDocuSignMessage(objVersionAndProperties.Properties), GetDocuSignBodyMessage(objVersionAndProperties.Properties),
                            GetDocuSignRestrictedDocumentIDList(objVersionAndProperties.Properties, docList), securitySignerGroupIds,
                            CheckIDVerificationRequirement(objVersionAndProperties.Properties), GetCCAddresses(objVersionAndProperties.Properties), GetCCRestrictedVisibility(objVersionAndProperties.Properties));

                        // Writes the envelope ID, status, time, access code and tracking lists
                        // onto the version being checked in, as part of the same check-in.
                        UpdatePropertiesAfterSend(env.Vault, objVersionAndProperties, envelopeSummary, newAccessCode, allSentSignerObjectsLookupsDict, trackSigningProcessPropertiesDict[workflowID]);
                        // With Timeout.Infinite, TryEnter waits until the lock is free, and it
                        // returns true once the lock is acquired.
                        if (Monitor.TryEnter(LockNvsChanges, Timeout.Infinite))
                        {
                            try
                            {
                                // The range is reloaded from the vault before each update, so
                                // bounds saved by other operations are included. A bound of -1
                                // means no range yet, and both bounds are then set to this
                                // object's ID. Otherwise the range only widens. Example: range
                                // 150..700 and sending object 900 gives 150..900.
                                objectRange = new MFObjectIDRange(env.Vault);

                                if (objectRange.ObjectRange.DocuSign_Object_Min_Value == -1 || objectRange.ObjectRange.DocuSign_Object_Max_Value == -1)
                                {

                                    objectRange.ObjectRange.DocuSign_Object_Min_Value = objectRange.ObjectRange.DocuSign_Object_Max_Value = objVersionAndProperties.ObjVer.ID;
                                    objectRange.NamedValues.Save(env.Vault, objectRange.ObjectRange);
                                }
                                if (objectRange.ObjectRange.DocuSign_Object_Max_Value < objVersionAndProperties.ObjVer.ID)
                                {
                                    objectRange.ObjectRange.DocuSign_Object_Max_Value = objVersionAndProperties.ObjVer.ID;
                                    objectRange.NamedValues.Save(env.Vault, objectRange.ObjectRange);
                                }
                                if (objectRange.ObjectRange.DocuSign_Object_Min_Value > objVersionAndProperties.ObjVer.ID)
                                {
                                    objectRange.ObjectRange.DocuSign_Object_Min_Value = objVersionAndProperties.ObjVer.ID;
                                    objectRange.NamedValues.Save(env.Vault, objectRange.ObjectRange);
                                }
                            }
                            finally
                            {
                                Monitor.Exit(LockNvsChanges);
                            }
                        }
                    }
                    finally
                    {
                        mfDocuments?.Dispose();
                    }
                }
            }
            catch (InformationalException)
            {
                throw;
            }
            catch (Exception e)
            {
                // DocuSign's "Invalid signature provider name" error becomes the unsupported
                // signature type message. Other errors are wrapped with the vault name, GUID,
                // message and stack trace.
                if (e.Message.Contains("Invalid signature provider name"))
                {
                    throw new InvalidOperationException(UnsupportedSignatureTypeMessage, e);
                }

                throw new InvalidOperationException("An unexpected error occurred in vault (" + env.Vault.Name + " " + env.Vault.GetGUID() + "). If the issue persists, contact your M-Files administrator.\n\n" + e.Message + "\n\n" + e.StackTrace, e);
            }
        }

        /// <summary>
        /// Uploads the document metadata and the signed file version to M-Files if it was changed.
        /// </summary>
        /// <param name="mfDocs"></param>
        /// <param name="objectVersionAndProperties"></param>
        /// <param name="vault"></param>
        /// <param name="isVoid"></param>
        public void UploadToMFiles(MFDocuSignDocumentsIncoming mfDocs, ObjectVersionAndProperties objectVersionAndProperties, Vault vault, bool isVoid = false)
        {
            // objectVersion is the version that receives the properties: the new checked-out
            // version for a normal upload, or the given version when isVoid is true.
            ObjVer objectVersion = objectVersionAndProperties.ObjVer;
            
            // A checked-out object is skipped and found again by the next fetch. The exception is
            // a checkout held by the server's own session account: that checkout is undone and the
            // upload continues.
            if (!isVoid && vault.ObjectOperations.IsObjectCheckedOut(objectVersionAndProperties.ObjVer.ObjID))
            {
                bool isCheckoutCancelled = false;
                try
                {
                    // If the document is checked out to the server account, we can try to recover by checking it in automatically
                    if (objectVersionAndProperties.VersionData.CheckedOutToUserName == vault.SessionInfo.AccountName)
                    {
                        // Get the binding for the checked out version
                        ObjVer checkedOutObjectVersion = vault.ObjectOperations.GetLatestObjVer(objectVersion.ObjID, true, false);

                        // Cancel checkout.
                        vault.ObjectOperations.UndoCheckout(checkedOutObjectVersion);

                        isCheckoutCancelled = true;
                    }
                }
                catch (Exception e)
                {
                    SysUtils.ReportErrorToEventLog($"{Helper.ObjVerToString(objectVersionAndProperties.ObjVer)} in the vault {vault.Name} {vault.GetGUID()} is checked out on the server side. The recovery process failed.\n\n", e.Message);
                }
                finally
                {
                    if (!isCheckoutCancelled)
                    {
                        string userNameDebugInfo = "";
                        if (Helper.debug)
                        {
                            userNameDebugInfo = " to the user " +  objectVersionAndProperties.VersionData.CheckedOutToUserName;
                        }
                        SysUtils.ReportErrorToEventLog(Helper.ObjVerToString(objectVersionAndProperties.ObjVer) + " couldn't be uploaded to the vault " + vault.Name + " " + vault.GetGUID() + " because the document is checked out" + userNameDebugInfo + ". The operation will be tried again later.");        
                    }
                }

                if (!isCheckoutCancelled)
                {
                    return;
                }
            }

            try
            {
                ObjectVersion newObjectVersion;

                // With isVoid, files are modified in place inside an event handler, with no
                // checkout or check-in. Otherwise the object is checked out, its files are
                // replaced, and it is checked in at the end.
                if (!isVoid)
                {
                    newObjectVersion = vault.ObjectOperations.CheckOut(objectVersionAndProperties.ObjVer.ObjID);

                    objectVersion = newObjectVersion.ObjVer;

                    ObjectFiles objectFiles = vault.ObjectFileOperations.GetFiles(newObjectVersion.ObjVer);

                    mfDocs.UploadToMFiles(vault, newObjectVersion.ObjVer, objectFiles, Configuration);
                }
                else
                {
                    var objVerEx = objectVersionAndProperties;
                    objectVersion = objVerEx.ObjVer;

                    var objectFiles = vault.ObjectFileOperations.GetFilesForModificationInEventHandler(objVerEx.ObjVer);
                    mfDocs.UploadToMFiles(vault, objVerEx.ObjVer, objectFiles, Configuration);
                }


                var propertyValues = new PropertyValues();
                // iIndex is the 1-based insertion position in propertyValues. Each added value
                // increments it.
                int iIndex = 1;
                int trackedSignersCount = 0;

                var envelopePropValue = new PropertyValue();
                envelopePropValue.PropertyDef = Configuration.MF_PD_DocuSign_Envelope.ID;
                envelopePropValue.TypedValue.Value = mfDocs.Envelope.EnvelopeId;
                propertyValues.Add(iIndex++, envelopePropValue);

                var latestChangeValintPropValue = new PropertyValue();
                latestChangeValintPropValue.PropertyDef = Configuration.MF_PD_DocuSign_LatestChange.ID;
                // Parses the envelope's status change time. A value without an offset is taken as
                // UTC, and the result is kept in UTC.
                latestChangeValintPropValue.TypedValue.Value = DateTime.Parse(mfDocs.Envelope.StatusChangedDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                propertyValues.Add(iIndex++, latestChangeValintPropValue);

                var statusPropValue = new PropertyValue();
                statusPropValue.PropertyDef = Configuration.MF_PD_DocuSign_Status.ID;
                statusPropValue.TypedValue.Value = mfDocs.Envelope.Status;
                propertyValues.Add(iIndex++, statusPropValue);

                Dictionary<int, List<SignedObjectInfo>> allSignersObjSigned = new Dictionary<int, List<SignedObjectInfo>>();
                List<SignedInfo> allSignersPresetSigned = new List<SignedInfo>();
                if (allNewSignersSignedObjectsInfo.ContainsKey(objectVersionAndProperties.ObjVer.ID))
                {
                    allSignersObjSigned = allNewSignersSignedObjectsInfo[objectVersionAndProperties.ObjVer.ID];
                }
                if (allNewAddedSignersSignedInfo.ContainsKey(objectVersionAndProperties.ObjVer.ID))
                {
                    allSignersPresetSigned = allNewAddedSignersSignedInfo[objectVersionAndProperties.ObjVer.ID];
                }
                int workflowID = ((ObjectVersionWorkflowState)((Vault)objectVersionAndProperties.Vault).ObjectPropertyOperations.GetWorkflowState(objectVersionAndProperties.ObjVer, false)).Workflow.Value.GetLookupID();

                if (allWorkflowIDs.Contains(workflowID))
                {
                    var signersConfDict = trackSigningProcessPropertiesDict[workflowID];

                    // Signer tracking runs only when per-signer status exists for this object.
                    if (allSignersObjSigned.Count != 0 || allSignersPresetSigned.Count != 0)
                    {
                        if (!isVoid)
                        {
                            var newSignersPresetSignedInfo = new List<SignedInfo>();

                            foreach (KeyValuePair<int, List<SignedObjectInfo>> newAllSignersObjSigned in allSignersObjSigned)
                            {
                                // For each group with statuses, pending signers whose status is
                                // completed move to the signed list, and failed ones move to the
                                // declined list. Other statuses stay pending. Example: pending
                                // {A,B,C}, A completed, B failed. Signed then gains A, pending
                                // becomes {C}, and declined is {B}.
                                var propSignedSigners = objectVersionAndProperties.Properties.SearchForPropertyEx(signersConfDict[newAllSignersObjSigned.Key].SignedSignerPropertyID, true);
                                var propPendingSigners = objectVersionAndProperties.Properties.SearchForPropertyEx(signersConfDict[newAllSignersObjSigned.Key].PendingSignersPropertyID, true);

                                // The declined value is built only from this upload's failures and
                                // is written only when that list is non-empty.
                                var propDeclinedSigners = new PropertyValue();
                                propDeclinedSigners.PropertyDef = signersConfDict[newAllSignersObjSigned.Key].DeclinedSignerPropertyID;

                                Lookups currentSignedLookups = new Lookups();
                                Lookups currentPendingLookups = new Lookups();
                                Lookups checkedPendingLookups = new Lookups();
                                // If either the signed or the pending property is missing from the
                                // object, all three lookup lists stay empty and no signer of this
                                // group moves.
                                if (propSignedSigners != null && propPendingSigners != null)
                                {
                                    currentSignedLookups = propSignedSigners.TypedValue.GetValueAsLookups();
                                    currentPendingLookups = propPendingSigners.TypedValue.GetValueAsLookups();
                                    checkedPendingLookups = propPendingSigners.TypedValue.GetValueAsLookups();
                                }

                                Lookups newDeclinedLookups = new Lookups(); // for declined only, the rest is in check-in values

                                foreach (Lookup signerPendingLookup in checkedPendingLookups)
                                {
                                    // The loop walks checkedPendingLookups while removals are made
                                    // from currentPendingLookups by item index. Each signer is
                                    // matched by lookup item ID against the ObjId of the status
                                    // entries.
                                    if (newAllSignersObjSigned.Value.Any(m => m.ObjId == signerPendingLookup.Item))
                                    {
                                        SignedObjectInfo signedObjInfo = newAllSignersObjSigned.Value.Find(m => m.ObjId == signerPendingLookup.Item);

                                        if (MFDocuSign.Completed(signedObjInfo.Status))
                                        {
                                            if (currentSignedLookups.GetLookupIndexByItem(signerPendingLookup.Item) == -1)
                                            {
                                                currentSignedLookups.Add(-1, signerPendingLookup);
                                            }
                                            currentPendingLookups.Remove(currentPendingLookups.GetLookupIndexByItem(signerPendingLookup.Item));
                                        }
                                        else if (MFDocuSign.Failed(signedObjInfo.Status))
                                        {
                                            if (newDeclinedLookups.GetLookupIndexByItem(signerPendingLookup.Item) == -1)
                                            {
                                                newDeclinedLookups.Add(-1, signerPendingLookup);
                                            }
                                            currentPendingLookups.Remove(currentPendingLookups.GetLookupIndexByItem(signerPendingLookup.Item));
                                        }

                                        // Every matched signer adds a details line, whatever its
                                        // status, using the lookup's display name together with
                                        // DocuSign's email, time, status and reason.
                                        newSignersPresetSignedInfo.Add(new SignedInfo
                                        {
                                            Name = signerPendingLookup.DisplayValue,
                                            Email = signedObjInfo.Email,
                                            Timestamp = DateTime.Parse(signedObjInfo.Timestamp),
                                            Status = signedObjInfo.Status,
                                            Reason = signedObjInfo.Reason
                                        });
                                    }
                                }

                                if (propSignedSigners != null && propPendingSigners != null)
                                {
                                    propSignedSigners.TypedValue.SetValueToMultiSelectLookup(currentSignedLookups);
                                    propPendingSigners.TypedValue.SetValueToMultiSelectLookup(currentPendingLookups);
                                    propertyValues.Add(iIndex++, propSignedSigners);
                                    propertyValues.Add(iIndex++, propPendingSigners);
                                }
                                if (newDeclinedLookups.Count > 0)
                                {
                                    propDeclinedSigners.TypedValue.SetValueToMultiSelectLookup(newDeclinedLookups);
                                    propertyValues.Add(iIndex++, propDeclinedSigners);
                                }

                                // Overwritten for each group, so after the loop it holds the last
                                // group's total of pending, declined and signed signers.
                                trackedSignersCount = currentPendingLookups.Count + newDeclinedLookups.Count + currentSignedLookups.Count;
                            }

                            // Write signing timestamp and status details
                            var newSignersPresetSignedInfoByTimestamp = new SortedList<DateTime, string>();
                            foreach (var signer in allSignersPresetSigned)
                            {
                                var timestampUTC = signer.Timestamp.ToUniversalTime();
                                newSignersPresetSignedInfoByTimestamp.Add(timestampUTC, $"{signer.Name} ({signer.Email}): {timestampUTC} UTC {signer.Status} {signer.Reason}\n");
                            }

                            var signingTimestampDetailsTexts = new StringBuilder(Helper.GetValue(objectVersionAndProperties.Properties, Configuration.AdvancedPropConf.MF_PD_DocuSign_Signing_Timestamp_Details, ""));
                            foreach (var signer in newSignersPresetSignedInfo)
                            {
                                var timestampUTC = signer.Timestamp.ToUniversalTime();
                                newSignersPresetSignedInfoByTimestamp.Add(timestampUTC, $"{signer.Name} ({signer.Email}): {timestampUTC} UTC {signer.Status} {signer.Reason}\n");
                            }
                            foreach (KeyValuePair<DateTime, string> infoList in newSignersPresetSignedInfoByTimestamp)
                            {
                                signingTimestampDetailsTexts.Append(infoList.Value);
                            }
                            if (Helper.CheckPropertyValue(Configuration.AdvancedPropConf.MF_PD_DocuSign_Signing_Timestamp_Details) && signingTimestampDetailsTexts.ToString() != "")
                            {
                                var timestampDetailsPropValue = new PropertyValue();
                                timestampDetailsPropValue.PropertyDef = Configuration.AdvancedPropConf.MF_PD_DocuSign_Signing_Timestamp_Details.ID;
                                timestampDetailsPropValue.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, signingTimestampDetailsTexts.ToString());
                                propertyValues.Add(iIndex++, timestampDetailsPropValue);
                            }

                            if (Helper.CheckPropertyValue(Configuration.MF_PD_DocuSign_Progress))
                            {
                                // Progress is written when preset signer entries exist or fewer
                                // signers are tracked than the envelope has.
                                if (allSignersPresetSigned.Count != 0 || trackedSignersCount < mfDocs.Envelope.Recipients.Signers.Count)
                                {
                                    var signersProgress = new PropertyValue();
                                    signersProgress.PropertyDef = (int)Configuration.MF_PD_DocuSign_Progress;
                                    signersProgress.TypedValue.Value = CountSigningProgress(mfDocs.Envelope);
                                    propertyValues.Add(iIndex++, signersProgress);
                                }
                            }
                        }
                    }

                    int currentWorkflowID = ((ObjectVersionWorkflowState)vault.ObjectPropertyOperations.GetWorkflowState(objectVersion, false)).Workflow.TypedValue.GetLookupID();

                    // Finds the configuration of the object's current workflow, read from the
                    // checked-out version for a normal upload.
                    WorkflowConfiguration wfConf = Configuration.DocuSign_Workflow_Conf.Find(workFlowConf => workFlowConf.MF_WF_DocuSign.ID == currentWorkflowID);
                    int StateDSsigned = wfConf.MF_ST_DocuSign_Signed.ID;
                    int StateDSunsigned = wfConf.MF_ST_DocuSign_Unsigned.ID;
                    // stateDSsentForSigning does not have a corresponding DocuSign state
                    int StateDSvoided = wfConf.MF_ST_DocuSign_Voided.ID;
                    // The optional declined, deleted and timed-out states fall back to the
                    // unsigned state when they are not configured.
                    int StateDSdeclined = wfConf.MF_ST_DocuSign_Declined != null ? wfConf.MF_ST_DocuSign_Declined.ID : StateDSunsigned;
                    int StateDSdeleted = wfConf.MF_ST_DocuSign_Deleted != null ? wfConf.MF_ST_DocuSign_Deleted.ID : StateDSunsigned;
                    int StateDStimedout = wfConf.MF_ST_DocuSign_TimedOut != null ? wfConf.MF_ST_DocuSign_TimedOut.ID : StateDSunsigned;

                    var propValue = new PropertyValue();
                    Lookup lookup = new Lookup();
                    // The state changes only when DocuSign reports a final status. For example,
                    // "declined" moves the object to the declined state, or to unsigned when no
                    // declined state is configured. A non-final status leaves the state as it is.
                    if (MFDocuSign.FinalState(mfDocs.Envelope.Status))
                    {
                        switch (mfDocs.Envelope.Status)
                        {
                            case "completed":
                                lookup.Item = StateDSsigned;
                                break;
                            case "declined":
                                lookup.Item = StateDSdeclined;
                                break;
                            case "deleted":
                                lookup.Item = StateDSdeleted;
                                break;
                            case "timedout":
                                lookup.Item = StateDStimedout;
                                break;
                            case "voided":
                                lookup.Item = StateDSvoided;
                                break;
                            default: // Can't have other final states, but for the linter
                                lookup.Item = StateDSunsigned;
                                break;
                        }

                        propValue.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState;
                        propValue.TypedValue.Value = lookup;
                        propertyValues.Add(iIndex++, propValue);
                    }

                    // The envelope's EmailBlurb is written to the response property when that
                    // property is configured and the blurb is present.
                    if (Helper.CheckPropertyValue(Configuration.AdvancedPropConf.MF_PD_DocuSign_Response) && mfDocs.Envelope.EmailBlurb != null)
                    {
                        var responsePropValue = new PropertyValue();
                        responsePropValue.PropertyDef = Configuration.AdvancedPropConf.MF_PD_DocuSign_Response.ID;
                        responsePropValue.TypedValue.Value = mfDocs.Envelope.EmailBlurb;
                        propertyValues.Add(iIndex++, responsePropValue);
                    }
                }
                else
                {
                    // Check that state is not incorrect and write signing timestamp and status details if they exist and no other info is yet
                    PropertyValue stateDocuSignProp = objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
                    int stateDocuSign = -1;

                    if (stateDocuSignProp != null && !stateDocuSignProp.Value.IsNULL())
                    {
                        stateDocuSign = stateDocuSignProp.Value.GetLookupID();
                    }

                    if (!allSentForSigningStateIDs.Contains(stateDocuSign) && allSignersPresetSigned.Count != 0 && !isVoid)
                    {

                        var signingTimestampDetailsTexts = new StringBuilder(Helper.GetValue(objectVersionAndProperties.Properties, Configuration.AdvancedPropConf.MF_PD_DocuSign_Signing_Timestamp_Details, ""));
                        var newSignersPresetSignedInfoByTimestamp = new SortedList<DateTime, string>();
                        foreach (var signer in allSignersPresetSigned)
                        {
                            var timestampUTC = signer.Timestamp.ToUniversalTime();
                            newSignersPresetSignedInfoByTimestamp.Add(timestampUTC, $"{signer.Name} ({signer.Email}): {timestampUTC} UTC {signer.Status} {signer.Reason}\n");
                        }

                        foreach (KeyValuePair<DateTime, string> infoList in newSignersPresetSignedInfoByTimestamp)
                        {
                            signingTimestampDetailsTexts.Append(infoList.Value);
                        }

                        if (Helper.CheckPropertyValue(Configuration.AdvancedPropConf.MF_PD_DocuSign_Signing_Timestamp_Details) && signingTimestampDetailsTexts.ToString() != "")
                        {
                            var timestampDetailsPropValue = new PropertyValue();
                            timestampDetailsPropValue.PropertyDef = Configuration.AdvancedPropConf.MF_PD_DocuSign_Signing_Timestamp_Details.ID;
                            timestampDetailsPropValue.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, signingTimestampDetailsTexts.ToString());
                            propertyValues.Add(iIndex++, timestampDetailsPropValue);
                        }

                        if (Helper.CheckPropertyValue(Configuration.MF_PD_DocuSign_Progress))
                        {
                            var signersProgress = new PropertyValue();
                            signersProgress.PropertyDef = (int)Configuration.MF_PD_DocuSign_Progress;
                            signersProgress.TypedValue.Value = CountSigningProgress(mfDocs.Envelope);
                            propertyValues.Add(iIndex++, signersProgress);
                        }
                    }
                }

                // Write all the updated values into the object version.
                vault.ObjectPropertyOperations.SetProperties(objectVersion, propertyValues);

                if (!isVoid)
                {
                    vault.ObjectOperations.CheckIn(objectVersion);
                }
            }
            catch (Exception e)
            {
                // On error, a checkout made here is undone. The error is then wrapped with the
                // object's title, read from property 0, and its ID.
                if (!isVoid && vault.ObjectOperations.IsObjectCheckedOut(objectVersionAndProperties.ObjVer.ObjID))
                {
                    vault.ObjectOperations.UndoCheckout(objectVersion);
                }

                throw new InvalidOperationException("An error occurred during file upload for document +'" + objectVersionAndProperties.Properties.GetProperty(0).TypedValue.DisplayValue + "'" + $" (ID {objectVersionAndProperties.ObjVer.ID} on vault {vault.Name} {vault.GetGUID()}):\n\n", e); // Don't costlessly convert all exceptions into InformationalException, which are simply allowed to proceed
            }
        }

        /// <summary>
        /// Updates state to M-Files on the server-side.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="objectVersionAndProperties"></param>
        /// <param name="envelopeId"></param>
        /// <param name="state"></param>
        /// <param name="timeStamp"></param>
        /// <param name="name"></param>
        public void UpdateState(Vault vault, ObjectVersionAndProperties objectVersionAndProperties, string envelopeId, string state, string timeStamp, string name)
        {
            // Writes the envelope ID, status, latest change time and sender, but only for objects
            // outside the configured DocuSign workflows. An empty envelope ID, timestamp or name
            // skips that property. A null state skips the status, while an empty string is
            // written.
            ObjVer objectVersion = objectVersionAndProperties.ObjVer;

            // A checkout held by the server's own session account is undone and the update
            // continues. Any other checkout makes the method return silently, with nothing logged.
            if (vault.ObjectOperations.IsObjectCheckedOut(objectVersionAndProperties.ObjVer.ObjID))
            {
                bool isCheckoutCancelled = false;
                try
                {
                    // If the document is checked out side us, but to the same user, we can try to recover by checking it in automatically.
                    if (objectVersionAndProperties.VersionData.CheckedOutToUserName == vault.SessionInfo.AccountName)
                    {
                        // Get the binding for the checked out version.
                        ObjVer checkedOutObjectVersion = vault.ObjectOperations.GetLatestObjVer(objectVersion.ObjID, true, false);

                        // Cancel checkout.
                        vault.ObjectOperations.UndoCheckout(checkedOutObjectVersion);

                        isCheckoutCancelled = true;
                    }
                }
                catch (Exception e)
                {
                    SysUtils.ReportErrorToEventLog(string.Format("Document (ID {0} on vault {1}) is currently checked-out to server, recovering process failed.", objectVersionAndProperties.ObjVer.ID, vault.GetGUID()), e.Message);
                }

                if (!isCheckoutCancelled)
                {
                    return;
                }
            }

            try
            {
                int currentWorkflowID = ((ObjectVersionWorkflowState)objectVersionAndProperties.Vault.ObjectPropertyOperations.GetWorkflowState(objectVersionAndProperties.ObjVer, false)).Workflow.Value.GetLookupID();

                if (!allWorkflowIDs.Contains(currentWorkflowID))
                {
                    // The object is checked out here, updated, and checked in. On failure the
                    // catch below undoes the checkout.
                    objectVersion = vault.ObjectOperations.CheckOut(objectVersionAndProperties.ObjVer.ObjID).ObjVer;

                    var propertyValues = new PropertyValues();
                    int i = 1;
                    if (envelopeId != null && envelopeId != "")
                    {
                        var envelopePropValue = new PropertyValue();
                        envelopePropValue.PropertyDef = Configuration.MF_PD_DocuSign_Envelope.ID;
                        envelopePropValue.TypedValue.Value = envelopeId;
                        propertyValues.Add(i++, envelopePropValue);
                    }
                    if (state != null)
                    {
                        var statusPropValue = new PropertyValue();
                        statusPropValue.PropertyDef = Configuration.MF_PD_DocuSign_Status.ID;
                        statusPropValue.TypedValue.Value = state;
                        propertyValues.Add(i++, statusPropValue);
                    }
                    if (timeStamp != null && timeStamp != "")
                    {
                        var latestChangevaluePropValue = new PropertyValue();
                        latestChangevaluePropValue.PropertyDef = Configuration.MF_PD_DocuSign_LatestChange.ID;
                        // The timestamp text is parsed culture-invariantly. A value without an
                        // offset is treated as UTC.
                        latestChangevaluePropValue.TypedValue.Value = DateTime.Parse(timeStamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        propertyValues.Add(i++, latestChangevaluePropValue);
                    }
                    if (Helper.CheckPropertyValue(Configuration.MF_PD_DocuSign_Sender) && !String.IsNullOrEmpty(name))
                    {
                        var senderPropValue = new PropertyValue();
                        senderPropValue.PropertyDef = (int)Configuration.MF_PD_DocuSign_Sender;
                        senderPropValue.TypedValue.Value = name;
                        propertyValues.Add(i++, senderPropValue);
                    }
                    vault.ObjectPropertyOperations.SetProperties(objectVersion, propertyValues);

                    vault.ObjectOperations.CheckIn(objectVersion);
                }
            }
            catch (Exception e)
            {
                if (vault.ObjectOperations.IsObjectCheckedOut(objectVersionAndProperties.ObjVer.ObjID))
                {
                    vault.ObjectOperations.UndoCheckout(objectVersion);
                }

                throw new InvalidOperationException($"Problem during DocuSign metadata update: {e}", e);
            }
        }

        /// <summary>
        /// Builds a map from envelope ID to object for everything still awaiting DocuSign. For
        /// configured workflows, that means objects in a sent-for-signing state. Outside them, it
        /// means objects whose status is not a completed state and whose state is not a
        /// sent-for-signing state. For a duplicate envelope ID the first object is kept.
        /// </summary>
        private Dictionary<string, ObjectVersionAndProperties> ObjectsSentForSigning(ref bool isNVSUpdateNeeded)
        {
            var dict = new Dictionary<string, ObjectVersionAndProperties>();

            // There's a slight chance a vault without the property has some weird object with the property, but just inner join with given list of workflows and the successors
            var searchConditions = new SearchConditions();
            // Finds undeleted objects with a non-empty envelope ID: up to 1,000,000 results, a
            // 120-second timeout, and relevancy ranking disabled.
            searchConditions.Add(-1, SearchConditionsUtility.TextPropertyNotEqual(Configuration.MF_PD_DocuSign_Envelope.ID, ""));
            searchConditions.Add(-1, SearchConditionsUtility.NotDeleted);
            var results = PermanentVault.ObjectSearchOperations.SearchForObjectsByConditionsEx(searchConditions, MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, 1000000, 120);

            // A complete result set allows the stored range to be narrowed afterwards.
            if (!results.MoreResults)
            {
                var objVers = results.GetAsObjectVersions().GetAsObjVers();
                foreach (ObjectVersionAndProperties objectAndProperties in PermanentVault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(objVers))
                {
                    int workflowID = ((ObjectVersionWorkflowState)PermanentVault.ObjectPropertyOperations.GetWorkflowState(objectAndProperties.ObjVer, false)).Workflow.Value.GetLookupID();

                    if (allWorkflowIDs.Contains(workflowID))
                    {
                        int stateID = objectAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState).Value.GetLookupID();
                        if (allSentForSigningStateIDs.Contains(stateID))
                        {
                            if (!dict.ContainsKey(objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()))
                            {
                                dict.Add(objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText(), objectAndProperties);
                            }
                        }
                    }
                    else
                    {
                        var statusProp = objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Status.ID); // < If any final, excluded
                        if (statusProp == null || statusProp.Value.IsNULL() || !MFDocuSign.CompletedStates().Contains(statusProp.Value.GetValueAsUnlocalizedText()))
                        {
                            int wfStateID = -1;  // < If not sent for signing, excluded, else also no envelope ID, thus excluded
                            PropertyValue wfStateProp = objectAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
                            if (wfStateProp != null && !wfStateProp.Value.IsNULL())
                            {
                                wfStateID = wfStateProp.Value.GetLookupID();
                            }
                            if (!allSentForSigningStateIDs.Contains(wfStateID))
                            {
                                if (!dict.ContainsKey(objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()))
                                {
                                    dict.Add(objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText(), objectAndProperties);
                                }
                            }
                        }
                    }
                }
                isNVSUpdateNeeded = true;
            }
            else // Otherwise search per segment, only examine segments around objects very recently sent for signing until global integrity check is done
            {
                // A missing or unparsable search time is stored as now. objectSearchTime itself
                // stays DateTime.MinValue, though, so the age below exceeds 24 hours and the
                // segment search still runs this time.
                if (!DateTime.TryParse(objectRange.ObjectRange.DocuSign_Object_Search_Time, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime objectSearchTime)) // Also covers existing transition from older version of the app
                {
                    objectRange.ObjectRange.DocuSign_Object_Search_Time = DateTime.Now.ToString("G", CultureInfo.InvariantCulture);
                    objectRange.NamedValues.Save(this.PermanentVault, objectRange.ObjectRange);
                }
                // Both times are local. Within 24 hours of the last segment search, only the
                // truncated results are used; after that, a full segment search runs.
                TimeSpan ts = DateTime.Now - objectSearchTime;
                if (ts.TotalHours >= 24.0)
                {
                    SegmentBasedSearch(ref dict, ref isNVSUpdateNeeded);
                }
                else
                {
                    // Only the truncated results of the first search are used. Objects beyond the
                    // limit wait for the next segment search.
                    var objVers = results.GetAsObjectVersions().GetAsObjVers();
                    foreach (ObjectVersionAndProperties objectAndProperties in PermanentVault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(objVers))
                    {
                        int workflowID = ((ObjectVersionWorkflowState)PermanentVault.ObjectPropertyOperations.GetWorkflowState(objectAndProperties.ObjVer, false)).Workflow.Value.GetLookupID();

                        if (allWorkflowIDs.Contains(workflowID))
                        {
                            int stateID = objectAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState).Value.GetLookupID();
                            if (allSentForSigningStateIDs.Contains(stateID))
                            {
                                if (!dict.ContainsKey(objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()))
                                {
                                    dict.Add(objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText(), objectAndProperties);
                                }
                            }
                        }
                        else
                        {
                            var statusProp = objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Status.ID); // < If any final, excluded
                            if (statusProp == null || statusProp.Value.IsNULL() || !MFDocuSign.CompletedStates().Contains(statusProp.Value.GetValueAsUnlocalizedText()))
                            {
                                int wfStateID = -1;  // < If not sent for signing, excluded, else also no envelope ID, thus excluded
                                PropertyValue wfStateProp = objectAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
                                if (wfStateProp != null && !wfStateProp.Value.IsNULL())
                                {
                                    wfStateID = wfStateProp.Value.GetLookupID();
                                }
                                if (!allSentForSigningStateIDs.Contains(wfStateID))
                                {
                                    if (!dict.ContainsKey(objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()))
                                    {
                                        dict.Add(objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText(), objectAndProperties);
                                    }
                                }
                            }
                        }
                    }
                    isNVSUpdateNeeded = false; // Not done for segment search
                }
            }
            return dict;
        }

        /// <summary>
        /// For each object type, walks object IDs in segments of DocuSign_Object_Search_Range, from
        /// the segment containing the stored minimum up to the maximum. Example: size 1000, min
        /// 2500, max 5200. Segments 2, 3, 4 and 5 are searched; the loop stops at 6, because 6000
        /// &gt; 5200.
        /// </summary>
        private void SegmentBasedSearch(ref Dictionary<string, ObjectVersionAndProperties> envelopeObjectDictionary, ref bool isNVSUpdateNeeded)
        {
            bool moreResults = true;
            foreach (MFilesAPI.ObjType objType in PermanentVault.ObjectTypeOperations.GetObjectTypes())
            {
                var searchRange = objectRange.ObjectRange.DocuSign_Object_Search_Range;
                int objectId = objectRange.ObjectRange.DocuSign_Object_Min_Value / searchRange;

                do
                {
                    var searchConditions1 = new SearchConditions();
                    searchConditions1.Add(-1, SearchConditionsUtility.TextPropertyNotEqual(Configuration.MF_PD_DocuSign_Envelope.ID, ""));
                    searchConditions1.Add(-1, SearchConditionsUtility.NotDeleted);
                    searchConditions1.Add(-1, SearchConditionsUtility.ObjectTypeID(objType.ID));
                    searchConditions1.Add(-1, SearchConditionsUtility.ObjectIDSegment(objectId, searchRange));

                    var results1 = PermanentVault.ObjectSearchOperations.SearchForObjectsByConditionsEx(searchConditions1, MFSearchFlags.MFSearchFlagDisableRelevancyRanking | MFSearchFlags.MFSearchFlagReturnLatestVisibleVersion | MFSearchFlags.MFSearchFlagLookInAllVersions, false, searchRange, 120);

                    // An empty segment triggers a probe for any matching object of this type with
                    // an ID at or above the segment start. If none exists, this type is done and
                    // the next type begins.
                    if (results1.Count == 0)
                    {
                        var searchConditions2 = new SearchConditions();
                        searchConditions2.Add(-1, SearchConditionsUtility.TextPropertyNotEqual(Configuration.MF_PD_DocuSign_Envelope.ID, ""));
                        searchConditions2.Add(-1, SearchConditionsUtility.NotDeleted);
                        searchConditions2.Add(-1, SearchConditionsUtility.ObjectTypeID(objType.ID));
                        searchConditions2.Add(-1, SearchConditionsUtility.MinObjectID(objectId * searchRange));

                        var results2 = PermanentVault.ObjectSearchOperations.SearchForObjectsByConditionsEx(searchConditions2, MFSearchFlags.MFSearchFlagDisableRelevancyRanking | MFSearchFlags.MFSearchFlagReturnLatestVisibleVersion | MFSearchFlags.MFSearchFlagLookInAllVersions, false, 1, 120);
                        if (results2.Count == 0) // No objects of this type referring to DocuSign, no need to do searching per segment anymore
                        {
                            break;
                        }
                    }

                    // A segment with more hits than the segment size is truncated. That marks the
                    // whole search incomplete: the range won't be narrowed, and an error is logged
                    // after all types.
                    if (results1.MoreResults) // If the segment search result is truncated, log error message and acknowledge
                    {
                        moreResults = false;
                    }

                    var objVers = results1.GetAsObjectVersions().GetAsObjVers();
                    foreach (ObjectVersionAndProperties objectAndProperties in PermanentVault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(objVers))
                    {
                        int workflowID = ((ObjectVersionWorkflowState)PermanentVault.ObjectPropertyOperations.GetWorkflowState(objectAndProperties.ObjVer, false)).Workflow.Value.GetLookupID();

                        if (allWorkflowIDs.Contains(workflowID))
                        {
                            int stateID = objectAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState).Value.GetLookupID();
                            if (allSentForSigningStateIDs.Contains(stateID))
                            {
                                // A later hit replaces an earlier one with the same envelope ID,
                                // whereas the full search keeps the first.
                                if (envelopeObjectDictionary.ContainsKey(objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()))
                                {
                                    envelopeObjectDictionary[objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()] = objectAndProperties;
                                }
                                else
                                {
                                    envelopeObjectDictionary.Add(objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText(), objectAndProperties);
                                }
                            }
                        }
                        else
                        {
                            var statusProp = objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Status.ID); // < If any final, excluded
                            if (statusProp == null || statusProp.Value.IsNULL() || !MFDocuSign.CompletedStates().Contains(statusProp.Value.GetValueAsUnlocalizedText()))
                            {
                                if (envelopeObjectDictionary.ContainsKey(objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()))
                                {
                                    envelopeObjectDictionary[objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()] = objectAndProperties;
                                }
                                else
                                {
                                    envelopeObjectDictionary.Add(objectAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText(), objectAndProperties);
                                }
                            }
                        }
                    }
                    objectId++;
                }
                while (objectId * searchRange <= objectRange.ObjectRange.DocuSign_Object_Max_Value);
            }

            if (!moreResults)
            {
                isNVSUpdateNeeded = false;
                SysUtils.ReportToEventLog("An unexpected error occurred during object search in " + this.PermanentVault.Name + " " + this.PermanentVault.GetGUID() + ". If the issue persists, contact your M-Files administrator.\n", System.Diagnostics.EventLogEntryType.Error);
            }
            // The search time is saved even when the search was incomplete. The next segment
            // search therefore waits another 24 hours.
            objectRange.ObjectRange.DocuSign_Object_Search_Time = DateTime.Now.ToString("G", CultureInfo.InvariantCulture);
            objectRange.NamedValues.Save(this.PermanentVault, objectRange.ObjectRange);
        }

        /// <summary>
        /// The subject comes from the object's message property, falling back to the configured
        /// default message.
        /// </summary>
        private string GetDocuSignMessage(PropertyValues values)
        {
            return Helper.GetValue(values, Configuration.AdvancedPropConf.MF_PD_DocuSign_Message, Configuration.AdvancedConf.DocuSign_Message_Default);
        }

        private string GetDocuSignBodyMessage(PropertyValues values)
        {
            // The body comes from the object's body message property, falling back to an empty
            // string.
            return Helper.GetValue(values, Configuration.AdvancedPropConf.MF_PD_DocuSign_Body_Message, "");
        }

        /// <summary>
        /// Reads comma-separated document names, trimmed, with empty entries dropped, and matches
        /// each exactly against the DocuSign document names. Example: " a.pdf, ,b.pdf" gives
        /// "a.pdf" and "b.pdf". Any name that matches no document aborts the send with an
        /// informational error.
        /// </summary>
        private List<string> GetDocuSignRestrictedDocumentIDList(PropertyValues values, List<DocuSign.eSign.Model.Document> allDocList)
        {
            string restrictedDocumentNames = Helper.GetValue(values, Configuration.AdvancedPropConf.MF_PD_DocuSign_Restricted_Document_Names, "");

            var restrictedDocumentList = new List<string>();
            if (restrictedDocumentNames != "")
            {
                foreach (string docName in restrictedDocumentNames.Split(',').Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)))
                {
                    var doc = allDocList.Find(i => i.Name == docName);
                    if (doc != null)
                    {
                        restrictedDocumentList.Add(doc.DocumentId);
                    }
                    else
                    {
                        throw new InformationalException("We can't send the document for signing because the document \"" + docName + "\" specified as a property value doesn't exist.");
                    }
                }
            }

            return restrictedDocumentList;
        }

        /// <summary>
        /// The object property overrides the configured default only when its text parses as a
        /// boolean. Otherwise the default applies.
        /// </summary>
        private bool CheckIDVerificationRequirement(PropertyValues values)
        {
            bool defaultRequirement = Configuration.AdvancedConf.DocuSign_Default_ID_Verification_For_Signing;

            var propertyAlias = Configuration.AdvancedPropConf.MF_PD_DocuSign_ID_Verification_For_Signing;

            if (propertyAlias != null)
            {
                if (bool.TryParse(values.GetProperty(propertyAlias.ID)?.TypedValue?.Value?.ToString(), out bool result))
                {
                    defaultRequirement = result;
                }
            }

            return defaultRequirement;
        }

        /// <summary>
        /// Returns the CC property's raw text when it is configured and non-blank, otherwise an
        /// empty string.
        /// </summary>
        private string GetCCAddresses(PropertyValues values)
        {
            string ccAddresses = "";

            if (Helper.CheckPropertyValue(Configuration.AdvancedPropConf.MF_PD_DocuSign_CC))
            {
                PropertyValue ccValue = values.GetProperty((int)Configuration.AdvancedPropConf.MF_PD_DocuSign_CC);
                if (ccValue != null && !ccValue.TypedValue.IsNULL() && !string.IsNullOrWhiteSpace(ccValue.TypedValue.Value.ToString()))
                {
                    ccAddresses = ccValue.TypedValue.Value.ToString();
                }
            }

            return ccAddresses;
        }

        /// <summary>
        /// False unless the property is configured, present and not null. Its value is then
        /// converted with Convert.ToBoolean.
        /// </summary>
        private bool GetCCRestrictedVisibility(PropertyValues values)
        {
            bool restricted = false;

            if (Helper.CheckPropertyValue(Configuration.AdvancedPropConf.MF_PD_DocuSign_CC_Can_See_Restricted_Documents))
            {
                PropertyValue restrictedValue = values.GetProperty((int)Configuration.AdvancedPropConf.MF_PD_DocuSign_CC_Can_See_Restricted_Documents);
                if (restrictedValue != null && !restrictedValue.Value.IsNULL())
                    restricted = Convert.ToBoolean(restrictedValue.TypedValue.Value);
            }

            return restricted;
        }

        /// <summary>
        /// Writes onto the version in the check-in event, so the values are saved with that
        /// check-in. Failures are logged with the envelope ID and rethrown, which lets
        /// BeforeCheckInChanges wrap them.
        /// </summary>
        private void UpdatePropertiesAfterSend(Vault vault, ObjectVersionAndProperties objVersionAndProperties, DocuSign.eSign.Model.EnvelopeSummary envelopeSummary, int? accessCode, Dictionary<int, Lookups> allSentSignerObjectsLookupsDict, Dictionary<int, TrackingInfo> trackSigningProperties)
        {
            try
            {
                var propertyValues = new PropertyValues();
                int i = 1;

                var envelopePropValue = new PropertyValue();
                envelopePropValue.PropertyDef = Configuration.MF_PD_DocuSign_Envelope.ID;
                envelopePropValue.TypedValue.Value = envelopeSummary.EnvelopeId;
                propertyValues.Add(i++, envelopePropValue);

                var latestChangePropValue = new PropertyValue();
                latestChangePropValue.PropertyDef = Configuration.MF_PD_DocuSign_LatestChange.ID;
                latestChangePropValue.TypedValue.Value = DateTime.Parse(envelopeSummary.StatusDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                propertyValues.Add(i++, latestChangePropValue);

                var statusPropValue = new PropertyValue();
                statusPropValue.PropertyDef = Configuration.MF_PD_DocuSign_Status.ID;
                statusPropValue.TypedValue.Value = envelopeSummary.Status;
                propertyValues.Add(i++, statusPropValue);

                if (accessCode.HasValue)
                {
                    var accessPropValue = new PropertyValue();
                    accessPropValue.PropertyDef = (int)Configuration.AdvancedPropConf.MF_PD_DocuSign_AccessCode;
                    accessPropValue.TypedValue.Value = accessCode;
                    propertyValues.Add(i++, accessPropValue);
                }

                // For each signer group that had signers sent and has tracking configured, pending
                // is set to exactly the sent signers and signed is cleared. The declined property
                // is not touched here.
                foreach (var infoPair in trackSigningProperties)
                {
                    if (infoPair.Value.PendingSignersPropertyID != -1 && allSentSignerObjectsLookupsDict.ContainsKey(infoPair.Key))
                    {
                        PropertyValue pendingSignersProp = new PropertyValue();
                        pendingSignersProp.PropertyDef = infoPair.Value.PendingSignersPropertyID;
                        pendingSignersProp.TypedValue.SetValueToMultiSelectLookup(allSentSignerObjectsLookupsDict[infoPair.Key]);
                        propertyValues.Add(i++, pendingSignersProp);
                    }
                    if (infoPair.Value.SignedSignerPropertyID != -1 && allSentSignerObjectsLookupsDict.ContainsKey(infoPair.Key))
                    {
                        PropertyValue signedSignersProp = new PropertyValue();
                        signedSignersProp.PropertyDef = infoPair.Value.SignedSignerPropertyID;
                        signedSignersProp.TypedValue.SetValueToMultiSelectLookup(null);
                        propertyValues.Add(i++, signedSignersProp);
                    }
                }

                vault.ObjectPropertyOperations.SetProperties(objVersionAndProperties.ObjVer, propertyValues);
            }
            catch (Exception e)
            {
                SysUtils.ReportErrorToEventLog(string.Format("The envelope \"{0}\" couldn't be checked-in properly to M-Files after it was sent for signing in vault {1} {2}", envelopeSummary.EnvelopeId, vault.Name, vault.GetGUID()), e);
                throw;
            }
        }

        /// <summary>
        /// Clears and rebuilds every per-workflow dictionary from the current configuration. It is
        /// called at start after validation, on a configuration change, and on broadcast. Readers
        /// such as BeforeCheckInChanges expect keys for every configured workflow.
        /// </summary>
        private void GetAllWorkflowConfigurations()
        {
            allWorkflowIDs.Clear();
            allSentForSigningStateIDs.Clear();
            allSignerGroupPropertyIDs.Clear();
            allowedSignerGroupsDict.Clear();
            propertiesOfSigner.Clear();
            signerGroupSignerAuthenticationProperties.Clear();
            signerGroupSignatureTypeProperties.Clear();
            trackSigningProcessPropertiesDict.Clear();

            bool isMainConfiguration = true;

            foreach (WorkflowConfiguration wfConf in Configuration.DocuSign_Workflow_Conf)
            {
                int workflowId = wfConf.MF_WF_DocuSign.ID;
                allWorkflowIDs.Add(workflowId);

                allSentForSigningStateIDs.Add(wfConf.MF_ST_DocuSign_SentForSigning.ID);

                foreach (WorkflowConfiguration.SignerGroup signerGroup in wfConf.signerGroupsList)
                {
                    int signerGroupProperty = signerGroup.signerGroupAlias.ID;

                    // Validation reports a group repeated within one workflow. Here such a repeat
                    // would throw from Dictionary.Add in the tracking and signer-property maps,
                    // while the authentication and signature-type maps keep the first value.
                    if (allSignerGroupPropertyIDs.ContainsKey(workflowId))
                    {
                        allSignerGroupPropertyIDs[workflowId].Add(signerGroupProperty);
                    }
                    else
                    {
                        var tempList = new List<int>();
                        tempList.Add(signerGroupProperty);
                        allSignerGroupPropertyIDs.Add(workflowId, tempList);
                    }

                    var trackSigningProperties = new TrackingInfo
                    {
                        PendingSignersPropertyID = signerGroup.pendingSignersAlias != null ? signerGroup.pendingSignersAlias.ID : -1,
                        SignedSignerPropertyID = signerGroup.signedSignersAlias != null ? signerGroup.signedSignersAlias.ID : -1,
                        DeclinedSignerPropertyID = signerGroup.declinedSignersAlias != null ? signerGroup.declinedSignersAlias.ID : -1
                    };

                    if (trackSigningProcessPropertiesDict.ContainsKey(workflowId))
                    {
                        trackSigningProcessPropertiesDict[workflowId].Add(signerGroupProperty, trackSigningProperties);
                    }
                    else
                    {
                        trackSigningProcessPropertiesDict.Add(workflowId, new Dictionary<int, TrackingInfo>() { { signerGroupProperty, trackSigningProperties } });
                    }

                    if (signerGroup.propertyList.showRestrictedDocuments)
                    {
                        if (allowedSignerGroupsDict.ContainsKey(workflowId))
                        {
                            allowedSignerGroupsDict[workflowId].Add(signerGroupProperty);
                        }
                        else
                        {
                            var tempList = new List<int>();
                            tempList.Add(signerGroupProperty);
                            allowedSignerGroupsDict.Add(workflowId, tempList);
                        }
                    }

                    var signerPropId = new SignerPropId
                    {
                        Name = signerGroup.nameAlias != null ? signerGroup.nameAlias.ID : -1,
                        Email = signerGroup.emailAlias != null ? signerGroup.emailAlias.ID : -1,
                        Phone = signerGroup.phoneAlias != null ? signerGroup.phoneAlias.ID : -1
                    };

                    if (propertiesOfSigner.ContainsKey(workflowId))
                    {
                        propertiesOfSigner[workflowId].Add(signerGroupProperty, signerPropId);
                    }
                    else
                    {
                        propertiesOfSigner.Add(workflowId, new Dictionary<int, SignerPropId>() { { signerGroupProperty, signerPropId } });
                    }

                    RecipientAuthentication authentication = (RecipientAuthentication)signerGroup.propertyList.recipientAuthenticationType;
                    if (signerGroupSignerAuthenticationProperties.ContainsKey(wfConf.MF_WF_DocuSign.ID))
                    {
                        if (!signerGroupSignerAuthenticationProperties[wfConf.MF_WF_DocuSign.ID].ContainsKey(signerGroup.signerGroupAlias.ID))
                        {
                            signerGroupSignerAuthenticationProperties[wfConf.MF_WF_DocuSign.ID].Add(signerGroup.signerGroupAlias.ID, authentication);
                        }
                    }
                    else
                    {
                        Dictionary<int, RecipientAuthentication> tempDict = new Dictionary<int, RecipientAuthentication>();
                        tempDict.Add(signerGroup.signerGroupAlias.ID, authentication); // signerGroupSignerAuthenticationProperties.Count() == reference index number

                        signerGroupSignerAuthenticationProperties.Add(wfConf.MF_WF_DocuSign.ID, tempDict);
                    }

                    SignatureType signature = (SignatureType)signerGroup.propertyList.signatureType;
                    if (signerGroupSignatureTypeProperties.ContainsKey(wfConf.MF_WF_DocuSign.ID))
                    {
                        if (!signerGroupSignatureTypeProperties[wfConf.MF_WF_DocuSign.ID].ContainsKey(signerGroup.signerGroupAlias.ID))
                        {
                            signerGroupSignatureTypeProperties[wfConf.MF_WF_DocuSign.ID].Add(signerGroup.signerGroupAlias.ID, signature);
                        }
                    }
                    else
                    {
                        Dictionary<int, SignatureType> tempDict = new Dictionary<int, SignatureType>();
                        tempDict.Add(signerGroup.signerGroupAlias.ID, signature); // signerGroupSignerAuthenticationProperties.Count() == reference index number

                        signerGroupSignatureTypeProperties.Add(wfConf.MF_WF_DocuSign.ID, tempDict);
                    }
                }
                
                // The first configured workflow is logged as the main one, and the later ones as
                // additional workflows.
                if (isMainConfiguration)
                {
                    if (allSignerGroupPropertyIDs.ContainsKey(workflowId) && allSignerGroupPropertyIDs[workflowId].Count > 0)
                        SysUtils.ReportInfoToEventLog("Found signers properties for main workflow  with IDs: " + string.Join(", ", allSignerGroupPropertyIDs[workflowId].ToArray()) + ".");
                    else
                        SysUtils.ReportToEventLog("Signers properties for main workflow not found.", System.Diagnostics.EventLogEntryType.Warning);

                    isMainConfiguration = false;                    
                }
                else if (allSignerGroupPropertyIDs.ContainsKey(workflowId) && allSignerGroupPropertyIDs[workflowId].Count > 0)
                {
                    SysUtils.ReportInfoToEventLog("Found signers properties for additional workflow " + workflowId.ToString() + " with IDs: " + string.Join(", ", allSignerGroupPropertyIDs[workflowId].ToArray()) + ".");
                }
                else
                {
                    SysUtils.ReportToEventLog("Signers properties in " + this.PermanentVault.Name + " " + this.PermanentVault.GetGUID() + " for additional workflow " + workflowId.ToString() + " not found.", System.Diagnostics.EventLogEntryType.Warning);
                }
            }
            // Everything after the first workflow ID is logged as additional.
            if (allWorkflowIDs.Count > 1)
            {
                SysUtils.ReportInfoToEventLog("Found additional DocuSign workflows with IDs: " + string.Join(", ", allWorkflowIDs.Skip(1).ToArray()) + ".");
            }
            else
            {
                SysUtils.ReportInfoToEventLog("Additional DocuSign workflows not found.");
            }
        }
        /// <summary>
        /// A file with the same GUID as in the previous version, the same change time and size but
        /// a different version number, gets the previous version number again. The break stops at
        /// the first GUID match, whether or not the version was reused. With no previous version,
        /// nothing changes.
        /// </summary>
        private static void UpdateFileVersions(Vault vault, ObjVerEx objVerEx, ref List<MFDocuSignObjectFile> files)
        {
            if (objVerEx.PreviousVersion == null)
                return;

            var filesPrev = vault.ObjectFileOperations.GetFiles(objVerEx.PreviousVersion.ObjVer);
            foreach (MFDocuSignObjectFile file in files)
            {
                foreach (ObjectFile filePrev in filesPrev)
                {
                    if (filePrev.FileGUID == file.FileGUID)
                    {
                        // Only check version if the other properties match to ensure the binary files match
                        if (file.ChangeTimeUtc.CompareTo(filePrev.ChangeTimeUtc) == 0 &&
                            file.LogicalSize == filePrev.LogicalSize &&
                            file.Version != filePrev.Version
                            && CheckNameEqualityInFileVersionMatching(vault, objVerEx, file, filePrev)
                            )
                        {
                            // We can match the previous M-Files file version to the new one with the matching GUID, as the binary file is identical (do this now to minimize logic with LogicalSize etc)
                            file.Version = filePrev.FileVer.Version;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Passes when both the file name and the object title are unchanged. It also passes when
        /// the class's name property is calculated automatically. Otherwise the version is not
        /// reused.
        /// </summary>
        private static bool CheckNameEqualityInFileVersionMatching(Vault vault, ObjVerEx objVerEx, MFDocuSignObjectFile file, ObjectFile filePrev)
        {
            // Also For normal documents check that title is same. This works in MF 20.2.
            if (file.NameForFileSystem == filePrev.GetNameForFileSystem() &&
                objVerEx.Title.Equals(objVerEx.PreviousVersion.Title))
            {
                return true;
            }
            // For certain autonamed objects, which don't normally show the automatic property (like R math documents), name not check
            var objClass = vault.ClassOperations.GetObjectClass(objVerEx.Class);
            if (objClass.NamePropertyDef != 0 && vault.PropertyDefOperations.GetPropertyDef(objClass.NamePropertyDef).AutomaticValueType != MFAutomaticValueType.MFAutomaticValueTypeNone)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks up active DocuSign users with this email. Only the first result counts: its ID is
        /// returned through userId, and its CanSendEnvelope setting decides the result. An empty
        /// email, no users, or any API error gives false, with userId left empty unless a user was
        /// found.
        /// </summary>
        private bool UserCanQuickSend(string accountId, string email, ref string userId)
        {
            userId = "";

            if (String.IsNullOrEmpty(email))
            {
                return false;
            }

            var client = MFDocuSign.GetClient();
            var users = new DocuSign.eSign.Api.UsersApi(client);
            try
            {
                var options = new DocuSign.eSign.Api.UsersApi.ListOptions();
                options.additionalInfo = "true";
                options.status = "Active";
                options.email = email;

                var accessibleUserList = users.List(accountId, options);
                foreach (DocuSign.eSign.Model.UserInformation accessibleUser in accessibleUserList.Users)
                {
                    userId = accessibleUser.UserId;
                    return String.Equals(accessibleUser.UserSettings.CanSendEnvelope, "true", StringComparison.OrdinalIgnoreCase);                    
                }
            }
            catch (Exception)
            {
                // User was not found
                return false;
            }
            return false;
        }

        /// <summary>
        /// Counts the signers whose status counts as completed. Example: 3 signers with 2 completed
        /// gives "2/3".
        /// </summary>
        private static string CountSigningProgress(DocuSign.eSign.Model.Envelope envelope)
        {
            var recievedSigners = 0;
            foreach (DocuSign.eSign.Model.Signer signer in envelope.Recipients.Signers)
            {
                if (MFDocuSign.Completed(signer.Status))
                {
                    recievedSigners++;
                }
            }

            return recievedSigners.ToString() + "/" + envelope.Recipients.Signers.Count.ToString();
        }

        /// <summary>
        /// When the configuration is invalid, an error is logged. Custom findings are added only
        /// when attribute validation passes and debug information is enabled. In that case neither
        /// the dictionaries nor objectRange are built, so objectRange stays null.
        /// </summary>
        private void ValidateVault()
        {
            if (!IsValid(this.PermanentVault))
            {
                string validationErrorMessage = "";
                if (ValidateConfigurationAttributes(this.PermanentVault, Configuration, out ValidationResultForValidation _) &&
                    Configuration.AdvancedConf.DocuSign_Write_Debug_Information)
                {
                    // Show custom validations if there are no built-in validation error (that explain template-based validation (attribute) errors).
                    var edocValidationErrors = CustomValidation(this.PermanentVault, Configuration).Where(f=> f.Type == ValidationFindingType.Error || f.Type == ValidationFindingType.Exception);
                    foreach (var error in edocValidationErrors)
                    {
                        validationErrorMessage += Enum.GetName(typeof(ValidationFindingType), error.Type) + ": " +
                            error.Reference + ". " + error.Description + "\n";
                    }
                }

                if (!string.IsNullOrEmpty(validationErrorMessage))
                {
                    validationErrorMessage = "\n\nDetails:\n" + validationErrorMessage;
                }
                SysUtils.ReportToEventLog("The DocuSign configuration couldn't be validated. Go to the configuration in M-Files Admin and see the Local and Server validation tabs for details." + validationErrorMessage, System.Diagnostics.EventLogEntryType.Error);
            }
            else
            {
                GetAllWorkflowConfigurations();
                objectRange = new MFObjectIDRange(this.PermanentVault);
            }
        }

        /// <summary>
        /// Four random bytes read as an unsigned integer, modulo 8999, plus 1000, give a four-digit
        /// code from 1000 to 9998. Example: 20000 % 8999 = 2002, so the code is 3002.
        /// </summary>
        private static int GenerateAccessCode()
        {
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                byte[] bytes = new byte[4];
                rng.GetBytes(bytes);
                return 1000 + (int)(BitConverter.ToUInt32(bytes, 0) % 8999);
            }
        }

        /// <summary>
        /// Builds the authorization-code request URL by plain concatenation. The values are not
        /// URL-encoded here.
        /// </summary>
        private string BuildConsentUrl()
        {
            var config = GetAzureConfiguration(false);
            return config.AuthorizationEndpoint + "?response_type=code&scope=" + config.Scope + "&client_id=" + config.ClientId + "&redirect_uri=" + config.RedirectUri;
        }



        /// <summary>
        /// Used for configuration panel browser UI.
        /// </summary>
        /// <returns></returns>
        public Configuration CurrentConfiguration()
        {
            return Configuration;
        }

        /// <summary>
        /// Creates the value list, found by its alias, only when it does not already exist. If
        /// adding the items fails, the empty list remains, and later starts return early because
        /// the alias exists.
        /// </summary>
        private void CreateSignatureTypeValueList()
        {
            int valueListId = this.PermanentVault.ValueListOperations.GetValueListIDByAlias("MF.VL.SignatureType");
            if (valueListId != -1) // Already exists
            {
                return;
            }

            ObjTypeAdmin objTypeAdmin = new ObjTypeAdminClass()
            {
                ObjectType = new ObjTypeClass()
                {
                    RealObjectType = false,
                    NameSingular = "DocuSign Envelope-Specific Signature Type",
                    NamePlural = "DocuSign Envelope-Specific Signature Types"
                },
                SemanticAliases = new SemanticAliasesClass() { Value = "MF.VL.SignatureType" }
            };
            objTypeAdmin = this.PermanentVault.ValueListOperations.AddValueListAdmin(objTypeAdmin);
            ObjType valueList = objTypeAdmin.ObjectType;
            try
            {
                // Items get fixed IDs 1 to 5. BeforeCheckInChanges casts the selected item ID
                // directly to SignatureType.
                this.PermanentVault.ValueListItemOperations.AddValueListItem(valueList.ID, new ValueListItemClass() { ID = 1, Name = "Docusign Default" }, true);
                this.PermanentVault.ValueListItemOperations.AddValueListItem(valueList.ID, new ValueListItemClass() { ID = 2, Name = "DS Electronic" }, true);
                this.PermanentVault.ValueListItemOperations.AddValueListItem(valueList.ID, new ValueListItemClass() { ID = 3, Name = "DS Email" }, true);
                this.PermanentVault.ValueListItemOperations.AddValueListItem(valueList.ID, new ValueListItemClass() { ID = 4, Name = "EU Advanced" }, true);
                this.PermanentVault.ValueListItemOperations.AddValueListItem(valueList.ID, new ValueListItemClass() { ID = 5, Name = "IDnow" }, true);

            }
            catch (Exception)
            {
                SysUtils.ReportErrorToEventLog("Couldn't add the signature type value list.");
            }
        }

        // Multi server mode stuff:
        [TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorSequential)]
        public const string DocuSignBackgroundOperationTaskQueueId = "MFiles.DocuSign.SequentialTasksQueue";

        /// <summary>
        /// Concurrent queue used only for configuration broadcasts between servers.
        /// </summary>
        [TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent, MaxConcurrency = 10)]
        public const string DocuSignConcurrentBackgroundOperationTaskQueueId = "MFiles.DocuSign.ConcurrentTasksQueue";

        /// <summary>
        /// Task type for the recurring fetch. Its processor reschedules it 20 minutes after each
        /// completion.
        /// </summary>
        public const string TaskTypeRecurringDocumentFetchTask = "TaskType.RecurringDocumentFetchTask";
        /// <summary>
        /// Task type for the recurring license check. Its processor reschedules it 24 hours after
        /// each completion.
        /// </summary>
        public const string TaskTypeRecurringLicenseCheckTask = "TaskType.RecurringLicenseCheckTask";

        private CancellationTokenSource TokenSource { get; set; }
        internal static VaultServerAttachment CurrentServer { get; private set; }
        /// <summary>
        /// Metadata structure version stored at start. OnConfigurationUpdated compares it to decide
        /// on a cache rebuild.
        /// </summary>
        public int VaultMetaDataStructureVersionID { get; set; }

        /// <summary>
        /// Cancels the waiting recurring tasks, then enqueues one of each, so repeated starts don't
        /// pile up schedules. Each processor re-adds its task when a job completes.
        /// </summary>
        protected override void InitializeTaskManager()
        {
            base.InitializeTaskManager();

            if (this.TaskManager == null)
                return;

            this.CancelFutureExecutions(DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringDocumentFetchTask);
            this.CancelFutureExecutions(DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringLicenseCheckTask);

            this.TaskManager.AddTask(this.PermanentVault, DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringDocumentFetchTask);
            this.TaskManager.AddTask(this.PermanentVault, DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringLicenseCheckTask);
        }

        /// <summary>
        /// Cancels only waiting tasks; running ones are left alone. A null or blank taskType
        /// cancels every waiting task in the queue. A failed cancellation is logged and the loop
        /// continues.
        /// </summary>
        protected virtual void CancelFutureExecutions(string queueId, string taskType = null)
        {
            var query = new TaskQuery();
            query.Queue(queueId);
            if ((!string.IsNullOrWhiteSpace(taskType))) query.TaskType(taskType);
            query.TaskState(new[] { MFTaskState.MFTaskStateWaiting });
            foreach (var task in query.FindTasks<TaskDirective>(this.TaskManager))
            {
                try
                {
                    this.TaskManager.CancelWaitingTask(PermanentVault, task.TaskId);
                }
                catch
                {
                    Helper.ReportInfoToEventLog("Could not cancel task with id " + task.TaskId);
                }
            }
        }

        [TaskProcessor("MFiles.DocuSign.SequentialTasksQueue", TaskTypeRecurringDocumentFetchTask)]
        private void ProcessDocumentFetchTask(ITaskProcessingJob<TaskDirective> job)
        {
            Helper.ReportInfoToEventLog("Recurring document fetch task processing.");
            // Other waiting fetch tasks are cancelled first, so only the one re-added on
            // completion remains queued.
            CancelFutureExecutions(DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringDocumentFetchTask);
            job.Completed += (s, op) =>
            {
                // Twenty minutes are added to local time and then converted to UTC for scheduling.
                this.TaskManager.AddTask(PermanentVault, DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringDocumentFetchTask, job.Directive, DateTime.Now.AddMinutes(20).ToUniversalTime());
            };
            
            FetchDocuSignSignatureChanges();
        }

        [TaskProcessor("MFiles.DocuSign.SequentialTasksQueue", TaskTypeRecurringLicenseCheckTask)]
        private void ProcessLicenseCheckTask(ITaskProcessingJob<TaskDirective> job)
        {
            Helper.ReportInfoToEventLog("Recurring license check processing.");
            job.Completed += (s, op) =>
            {
                // The next license check is scheduled 24 hours after this one completes.
                this.TaskManager.AddTask(PermanentVault, DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringLicenseCheckTask, job.Directive, DateTime.Now.AddHours(24).ToUniversalTime());
            };

            CheckDocuSignLicenseStatusChanges();
        }

        public const string BroadcastTaskUpdateConfiguration = "BroadcastTask.UpdateConfiguration";

        public void SendBroadcastConfigurationChange()
        {
            // Tells every server's concurrent queue that the configuration changed. The payload is
            // null.
            this.TaskManager.SendBroadcast(this.PermanentVault, DocuSignConcurrentBackgroundOperationTaskQueueId, BroadcastTaskUpdateConfiguration, null);
        }

        [BroadcastProcessor("MFiles.DocuSign.ConcurrentTasksQueue", BroadcastTaskUpdateConfiguration)]
        public void BroadcastConfigurationChange(IBroadcastProcessingJob<BroadcastDirective> job)
        {
            Helper.ReportInfoToEventLog("Received configuration update task message from another server. Reloading the configuration.");

            // The configuration is reloaded from the vault. The workflow dictionaries are rebuilt
            // only when the reloaded configuration is valid.
            if (Configuration != LoadConfiguration(PermanentVault, true))
            {
                this.Configuration = LoadConfiguration(PermanentVault, true);
                
                // Additional initialization for the server
                if (this.IsValid(this.PermanentVault))
                {
                    GetAllWorkflowConfigurations();
                }
            }
        }
    }
}
