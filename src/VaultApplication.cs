/*
 * Connects the vault to DocuSign in two ways: BeforeCheckInChanges reacts to configured workflow
 * transitions by sending the object's files and signers as an envelope or voiding it, and the
 * OpenSenderView extension method quick-sends one object outside those workflows. A recurring task
 * runs FetchDocuSignSignatureChanges, which finds objects holding an envelope ID, asks DocuSign
 * for their state, and writes files, status, progress and workflow state back through
 * UploadToMFiles or UpdateState. Both paths read per-workflow lookup tables that
 * GetAllWorkflowConfigurations rebuilds from a valid configuration. CustomValidation checks
 * settings and credentials, and task queues and broadcasts keep licence, tokens and configuration
 * aligned across servers.
 */
using DocuSign.eSign.Api;
using DocuSign.eSign.Client;
using DocuSign.eSign.Model;
using MFiles.VAF;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Configuration.Domain.ConfigurationStorage;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Text;
using System.Threading;
using Aspose.Pdf;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Domain.ClientDirective;

namespace DocuSignVaultApp
{
    /// <summary>
    /// All vault-wide state lives in instance fields, so event handlers, extension methods and
    /// background tasks share the same caches. The two lock objects guard only the background fetch
    /// and the object-range update, not the cache dictionaries.
    /// </summary>
    public class VaultApplication : MFiles.VAF.Core.ConfigurableVaultApplicationBase<Configuration>
    {

        /// <summary>
        /// Scratch folder built from the process working directory when the object is constructed
        /// and created by the constructor. It is handed to MFDocuSignDocumentsOutgoing as its
        /// working folder, and the path always ends in a directory separator.
        /// </summary>
        public string DirectoryPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "temp") + System.IO.Path.DirectorySeparatorChar;
        #region local variables

        /// <summary>
        /// Taken with Monitor.TryEnter by FetchDocuSignSignatureChanges. A second fetch that starts
        /// while one is running does not wait: it returns at once and writes an event-log error.
        /// </summary>
        private object LockFetchChanges = new object();
        /// <summary>
        /// Guards the stored object-ID range written after a workflow send. BeforeCheckInChanges
        /// waits for it (TryEnter with an infinite timeout), so a concurrent send's check-in waits
        /// and the range update is never skipped.
        /// </summary>
        private object LockNvsChanges = new object();

        /// <summary>
        /// Dashboard command whose ID and Execute handler are assigned in StartApplication.
        /// GetCommands exposes it and GetDashboardContent hands it to the authentication panel, so
        /// if startup fails before the assignment, the button has no handler.
        /// </summary>
        private readonly CustomDomainCommand cmdHeaderButtonCommandAuthenticate = new CustomDomainCommand();
        #endregion

        /// <summary>
        /// Configured DocuSign workflow IDs in configuration order, so index 0 is the workflow
        /// logged as the main one. Rebuilt by GetAllWorkflowConfigurations and used everywhere to
        /// tell workflow-driven objects from quick-sent ones.
        /// </summary>
        private List<int> allWorkflowIDs = new List<int>();
        /// <summary>
        /// The Sent for Signing state of every configured workflow. An object in one of these
        /// states is treated as awaiting DocuSign, whichever workflow it belongs to.
        /// </summary>
        private List<int> allSentForSigningStateIDs = new List<int>();
        /// <summary>
        /// Workflow ID mapped to the signer-group property IDs configured for it, in configuration
        /// order. That order decides the index passed to AddSigners when an envelope is built.
        /// </summary>
        private Dictionary<int, List<int>> allSignerGroupPropertyIDs = new Dictionary<int, List<int>>();

        //Signer Properties
        private Dictionary<int, Dictionary<int, SignerPropId>> propertiesOfSigner = new Dictionary<int, Dictionary<int, SignerPropId>>();

        //Signer Authentication Properties
        private Dictionary<int, Dictionary<int, RecipientAuthentication>> signerGroupSignerAuthenticationProperties = new Dictionary<int, Dictionary<int, RecipientAuthentication>>();

        //Signature Type
        private Dictionary<int, Dictionary<int, SignatureType>> signerGroupSignatureTypeProperties = new Dictionary<int, Dictionary<int, SignatureType>>();

        // Allowed Signer Groups
        private Dictionary<int, List<int>> allowedSignerGroupsDict = new Dictionary<int, List<int>>();
        // Object ID
        //     signer group ID
        //         array of signers verbose info (objectId, name, email, timestamp, status, reason)
        public Dictionary<int, Dictionary<int, List<SignedObjectInfo>>> allNewSignersSignedObjectsInfo = new Dictionary<int, Dictionary<int, List<SignedObjectInfo>>>();
        //     Added signers together with their info
        public Dictionary<int, List<SignedInfo>> allNewAddedSignersSignedInfo = new Dictionary<int, List<SignedInfo>>();

        // Workflow ID
        //         signer group ID
        //             signer group properties
        public Dictionary<int, Dictionary<int, TrackingInfo>> trackSigningProcessPropertiesDict = new Dictionary<int, Dictionary<int, TrackingInfo>>();
        /// <summary>
        /// Property definition IDs from which a signer group's name, email and phone are read. Each
        /// holds -1 when the group leaves that alias unset.
        /// </summary>
        public class SignerPropId
        {
            public int Name { get; set; }
            public int Email { get; set; }
            public int Phone { get; set; }
        }

        /// <summary>
        /// Per-signer result keyed by the signer object's ID. UploadToMFiles reads it from
        /// allNewSignersSignedObjectsInfo to move that object between the Waiting, Signed and
        /// Declined lookups.
        /// </summary>
        public class SignedObjectInfo
        {
            public int ObjId { get; set; }
            public string Name { get; set; }
            public string Email { get; set; }
            /// <summary>
            /// Kept as text and converted with DateTime.Parse under the server's current culture
            /// when the signing log is written, so a value that does not parse makes that upload
            /// fail.
            /// </summary>
            public string Timestamp { get; set; }
            public string Status { get; set; }
            public string Reason { get; set; }          
        }

        /// <summary>
        /// Signer result without a vault object, used for signers added outside the signer-group
        /// lookups. Only its name, email, time, status and reason reach the timestamp log.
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
        /// Property IDs of one signer group's Waiting, Signed and Declined lookups.
        /// GetAllWorkflowConfigurations stores -1 for any that is not configured, and
        /// UpdatePropertiesAfterSend skips those.
        /// </summary>
        public class TrackingInfo
        {
            public int PendingSignersPropertyID { get; set; }
            public int SignedSignerPropertyID { get; set; }
            public int DeclinedSignerPropertyID { get; set; }
        }

        /// <summary>
        /// Registers a property ID under its setting name in the caller's dictionary and returns an
        /// empty string, or returns a message naming the setting that already claimed the ID. A
        /// null property adds nothing and returns empty. Example: if the envelope setting and the
        /// status setting both point at property 1001, the second call returns "Property ID is same
        /// with MF_PD_DocuSign_Envelope."
        /// </summary>
        protected string checkUniqueProperty(Dictionary<int, string> properties, MFIdentifier property, string propertyName)
        {
            string errorMsg = "";
            try
            {
                if (property is object)
                {
                    properties.Add(property.ID, propertyName);
                }
            }
            catch (ArgumentException ex)
            {
                // Dictionary.Add throws ArgumentException only on a duplicate key, so the ID is
                // already present and this lookup cannot fail.
                var otherPropertyName = properties[property.ID];
                errorMsg = "Property ID is same with " + otherPropertyName + ".";
            }
            return errorMsg;
        }

        /// <summary>
        /// Yields findings lazily, so its side effects (rebuilding MFDocuSign and resetting the
        /// token provider) run only when a caller enumerates the result, which ValidateVault also
        /// does in some cases. Checks run in this order: credentials, uniqueness of five core
        /// properties, each workflow's signer groups and transitions, then vault-wide properties
        /// and signature-type warnings.
        /// </summary>
        protected override IEnumerable<ValidationFinding> CustomValidation(Vault vault, Configuration config)
        {
            try
            {
                // A fresh DocuSign helper is built for each validation so that later calls use the
                // current settings. Failures are ignored here and surface through the credential
                // check that follows.
                MFDocuSign = new MFDocuSign(this);
            }
            catch (System.Exception)
            {
            }

            string credentialError = null;
            try
            {
                // Reset discards cached tokens so that the new user ID and environment are really
                // tried. Any exception message becomes the credential error, which also disables
                // the signature-type check below.
                TokenProvider.Reset();
                TokenProvider.GetIntegrationTokens();
            }
            catch (System.Exception e)
            {
                credentialError = e.Message;
            }

            if (credentialError != null)
            {
                // The raw message is turned into admin-facing text before it is reported against
                // the user ID setting.
                string message = DocuSignAuthorization.UserReadableErrorMessage(credentialError);
                yield return new ValidationFinding(ValidationFindingType.Error, "DocuSign User ID", message);
            }

            // One dictionary is shared by the five checks below, so each setting is compared with
            // every setting checked before it. The assignment inside each condition keeps the
            // message for the finding.
            Dictionary<int, string> properties = new Dictionary<int, string>();
            string errorMsg = "";
            string propertyName = "MF_PD_DocuSign_Envelope";

            // Check Envelope ID property duplication
            if ("" != (errorMsg = checkUniqueProperty(properties, config.MF_PD_DocuSign_Envelope, propertyName)))
            {
                yield return new ValidationFinding(ValidationFindingType.Error, propertyName, errorMsg);
            }

            // Check Latest Change ID property duplication
            propertyName = "MF_PD_DocuSign_LatestChange";
            if ("" != (errorMsg = checkUniqueProperty(properties, config.MF_PD_DocuSign_LatestChange, propertyName)))
            {
                yield return new ValidationFinding(ValidationFindingType.Error, propertyName, errorMsg);
            }

            // Check Status property duplication
            propertyName = "MF_PD_DocuSign_Status";
            if ("" != (errorMsg = checkUniqueProperty(properties, config.MF_PD_DocuSign_Status, propertyName)))
            {
                yield return new ValidationFinding(ValidationFindingType.Error, propertyName, errorMsg);
            }

            // Check Sender property duplication
            propertyName = "MF_PD_DocuSign_Sender";
            if ("" != (errorMsg = checkUniqueProperty(properties, config.MF_PD_DocuSign_Sender, propertyName)))
            {
                yield return new ValidationFinding(ValidationFindingType.Error, propertyName, errorMsg);
            }

            // Check Progress property duplication
            propertyName = "MF_PD_DocuSign_Progress";
            if ("" != (errorMsg = checkUniqueProperty(properties, config.MF_PD_DocuSign_Progress, propertyName)))
            {
                yield return new ValidationFinding(ValidationFindingType.Error, propertyName, errorMsg);
            }

            bool signatureProvidersFetched = false;
            string errorMessageSignatureType = "";
            var supportedSignatureProviders = new List<AccountSignatureProvider>();
            // Providers are fetched only with working credentials. If fetching fails, the message
            // is kept but signatureProvidersFetched stays false, which later turns it into a
            // could-not-be-fetched warning. With failing credentials neither signature-type
            // warning is produced.
            if (credentialError == null)
            {
                try
                {
                    supportedSignatureProviders = MFDocuSign.GetSupportedSignatureProviders();
                    signatureProvidersFetched = true;
                }
                catch (System.Exception e)
                {
                    errorMessageSignatureType = e.Message;
                }
            }
            var workFlowIds = new List<int>();
            var signerGroupIds = new Dictionary<int, List<int>>();
            var trackingPropertyIds = new Dictionary<int, List<int>>();
            var needAccessCodeProperty = false;
            var needSignatureTypePasswordProperty = false;

            // Collects workflow IDs, signer groups per workflow and tracking-property IDs per
            // workflow as it goes, so duplicates are detected against earlier entries of the same
            // configuration.
            foreach (WorkflowConfiguration workFlowConf in config.DocuSign_Workflow_Conf)
            {
                // A null entry cannot be checked further, so the loop skips it after one error.
                if (workFlowConf == null || workFlowConf.MF_WF_DocuSign == null)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "DocuSign_Workflow_Conf", "Configuration is invalid because a workflow is null.");
                    continue;
                }

                // A repeated workflow is reported and skipped as a whole, including its transition
                // checks, so only its first configuration is validated.
                if (!workFlowIds.Contains(workFlowConf.MF_WF_DocuSign.ID))
                    workFlowIds.Add(workFlowConf.MF_WF_DocuSign.ID);
                else
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "Alias", String.Format("Sorry, but you can't configure the workflow \"{0}\" because the same workflow already exists.", workFlowConf.MF_WF_DocuSign.Alias));
                    continue;
                }

                foreach (WorkflowConfiguration.SignerGroup signerGroup in workFlowConf.signerGroupsList)
                {
                    // Groups without a signer-group property are skipped silently and never reach
                    // the duplicate or tracking checks.
                    if (signerGroup == null || signerGroup.signerGroupAlias == null) continue;

                    // These two flags span all workflows. They only decide whether the vault-wide
                    // access-code and password properties are demanded after the loop.
                    if (signerGroup.propertyList.recipientAuthenticationType == (int)RecipientAuthentication.AccessCode)
                    {
                        needAccessCodeProperty = true;
                    }

                    if (signerGroup.propertyList.signatureType == (int)SignatureType.EUAdvancedOneTimePassword)
                    {
                        needSignatureTypePasswordProperty = true;
                    }

                    // SMS or phone authentication and the IDnow signature type all need a phone
                    // number, which the phone alias check below enforces.
                    bool hasPhoneAuthenticationOrSignatureType = false;

                    if ((signerGroup.propertyList.recipientAuthenticationType == (int)RecipientAuthentication.Sms
                        || signerGroup.propertyList.recipientAuthenticationType == (int)RecipientAuthentication.Phone
                        || signerGroup.propertyList.signatureType == (int)SignatureType.IDnow))
                    {
                        hasPhoneAuthenticationOrSignatureType = true;
                    }

                    // A group repeated within one workflow is reported and the rest of its checks
                    // are skipped. The same group in two different workflows is allowed.
                    if (signerGroupIds.ContainsKey(workFlowConf.MF_WF_DocuSign.ID))
                    {
                        if (!signerGroupIds[workFlowConf.MF_WF_DocuSign.ID].Contains(signerGroup.signerGroupAlias.ID))
                        {
                            signerGroupIds[workFlowConf.MF_WF_DocuSign.ID].Add(signerGroup.signerGroupAlias.ID);
                        }
                        else
                        {
                            yield return new ValidationFinding(ValidationFindingType.Error, "signerGroupAlias", String.Format("Sorry, but you can't configure the signer group \"{0}\" because the same signer group already exists.", signerGroup.signerGroupAlias.Alias));
                            continue;
                        }
                    }
                    else
                    {
                        var list = new List<int>();
                        list.Add(signerGroup.signerGroupAlias.ID);
                        signerGroupIds.Add(workFlowConf.MF_WF_DocuSign.ID, list);
                    }

                    // Example: a group with phone authentication and no phone alias yields one
                    // error naming that group.
                    if (hasPhoneAuthenticationOrSignatureType && !Helper.CheckPropertyValue(signerGroup.phoneAlias))
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, "phoneAlias", String.Format("To use the selected signature type for the signer group \"{0}\" specify the signer's phone number.", signerGroup.Name));
                    }

                    // Unsupported types are only appended to a text that becomes a single warning
                    // after the loop, so they never block saving the configuration.
                    if (signatureProvidersFetched)
                    {
                        SignatureType signatureType = (SignatureType)signerGroup.propertyList.signatureType;
                        if (!IsSupportedSignatureType(supportedSignatureProviders, signatureType))
                        {
                            errorMessageSignatureType += string.Format("Workflow: \"{0}\" Signer Group: \"{1}\" Signature Type: \"{2}\".\n", workFlowConf.Name, signerGroup.Name, signatureType.ToString());
                        }
                    }

                    // When all three tracking properties are configured, the first group of a
                    // workflow starts that workflow's list. Later groups are rejected when any
                    // of their IDs is already in the list; otherwise their IDs are appended.
                    if (signerGroup.pendingSignersAlias != null && signerGroup.signedSignersAlias != null && signerGroup.declinedSignersAlias != null)
                    {
                        if (!trackingPropertyIds.ContainsKey(workFlowConf.MF_WF_DocuSign.ID))
                        {
                            var followList = new List<int>();
                            followList.Add(signerGroup.pendingSignersAlias.ID);
                            followList.Add(signerGroup.signedSignersAlias.ID);
                            followList.Add(signerGroup.declinedSignersAlias.ID);
                            trackingPropertyIds.Add(workFlowConf.MF_WF_DocuSign.ID, followList);
                        }
                        else if (trackingPropertyIds[workFlowConf.MF_WF_DocuSign.ID].Contains(signerGroup.pendingSignersAlias.ID)
                            || trackingPropertyIds[workFlowConf.MF_WF_DocuSign.ID].Contains(signerGroup.signedSignersAlias.ID)
                            || trackingPropertyIds[workFlowConf.MF_WF_DocuSign.ID].Contains(signerGroup.declinedSignersAlias.ID))
                        {
                            yield return new ValidationFinding(ValidationFindingType.Error, "signerGroupAlias", String.Format("Sorry, but you can't configure the properties \"{0}, {1}, {2}\" because one of them already exists for some other signer group.", signerGroup.pendingSignersAlias.Alias, signerGroup.signedSignersAlias.Alias, signerGroup.declinedSignersAlias.Alias));
                        }
                        else
                        {
                            trackingPropertyIds[workFlowConf.MF_WF_DocuSign.ID].Add(signerGroup.pendingSignersAlias.ID);
                            trackingPropertyIds[workFlowConf.MF_WF_DocuSign.ID].Add(signerGroup.signedSignersAlias.ID);
                            trackingPropertyIds[workFlowConf.MF_WF_DocuSign.ID].Add(signerGroup.declinedSignersAlias.ID);
                        }
                    }
                    else if (signerGroup.pendingSignersAlias != null || signerGroup.signedSignersAlias != null || signerGroup.declinedSignersAlias != null)
                    {
                        // When one or two of the three tracking properties are set, each missing
                        // one gets its own error. A group with only Signed set therefore produces
                        // two errors.
                        if (signerGroup.pendingSignersAlias == null)
                        {
                            yield return new ValidationFinding(ValidationFindingType.Error, "signerGroupAlias", "Sorry, but \"Waiting for Signers\" property cannot be empty if either \"Signed by Signers\" or \"Declined by Signers\" property configurations are defined.");
                        }
                        if (signerGroup.signedSignersAlias == null)
                        {
                            yield return new ValidationFinding(ValidationFindingType.Error, "signerGroupAlias", "Sorry, but \"Signed by Signers\" property cannot be empty if either \"Waiting for Signers\" or \"Declined by Signers\" property configurations are defined.");
                        }
                        if (signerGroup.declinedSignersAlias == null)
                        {
                            yield return new ValidationFinding(ValidationFindingType.Error, "signerGroupAlias", "Sorry, but \"Declined by Signers\" property cannot be empty if either \"Waiting for Signers\" or \"Signed by Signers\" property configurations are defined.");
                        }
                    }
                }

                // Check workflow state transitions
                var transitions = PermanentVault.WorkflowOperations.GetWorkflowAdmin(workFlowConf.MF_WF_DocuSign.ID).StateTransitions;

                // Both transitions are looked up only when both are configured. If either is
                // missing, both stay null and both not-set errors below are reported.
                StateTransition unsignedToSent = null;
                StateTransition sentToVoided = null;

                if (workFlowConf.MF_SC_DocuSign_Unsigned_SentForSigning != null && workFlowConf.MF_SC_DocuSign_SentForSigning_VoidSigning != null)
                {
                    foreach (StateTransition st in transitions)
                    {
                        if (st.ID.Equals(workFlowConf.MF_SC_DocuSign_Unsigned_SentForSigning.ID))
                        {
                            unsignedToSent = st;
                        }
                        if (st.ID.Equals(workFlowConf.MF_SC_DocuSign_SentForSigning_VoidSigning.ID))
                        {
                            sentToVoided = st;
                        }
                    }
                }

                // The send transition must lead from the configured Unsigned state to Sent for
                // Signing. The state pair is compared only when both states are configured.
                if (unsignedToSent != null)
                {
                    if (workFlowConf.MF_ST_DocuSign_SentForSigning != null && workFlowConf.MF_ST_DocuSign_Unsigned != null && ((unsignedToSent.FromState != workFlowConf.MF_ST_DocuSign_Unsigned.ID) || (unsignedToSent.ToState != workFlowConf.MF_ST_DocuSign_SentForSigning.ID)))
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, "MF_SC_DocuSign_Unsigned_SentForSigning", "Sorry, but you can't configure the state transition \"" + workFlowConf.MF_SC_DocuSign_Unsigned_SentForSigning.Alias + "\" because of invalid to/from workflow state");
                    }
                }
                else
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "MF_SC_DocuSign_Unsigned_SentForSigning", "Configuration is invalid because no workflow state transitions are set.");
                }

                // The void transition must lead from Sent for Signing to Voided.
                if (sentToVoided != null)
                {
                    if (sentToVoided.FromState != workFlowConf.MF_ST_DocuSign_SentForSigning.ID || sentToVoided.ToState != workFlowConf.MF_ST_DocuSign_Voided.ID)
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, "MF_SC_DocuSign_SentForSigning_VoidSigning", "Sorry, but you can't configure the state transition \"" + workFlowConf.MF_SC_DocuSign_SentForSigning_VoidSigning.Alias + "\" because of invalid to/from workflow state");
                    }
                }
                else
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "MF_SC_DocuSign_SentForSigning_VoidSigning", "Configuration is invalid because a workflow state transition is not set.");
                }
            }

            // The access-code and one-time-password properties are vault-wide settings. They are
            // demanded only if some signer group in any workflow uses them.
            if (needAccessCodeProperty)
            {
                if (!Helper.CheckPropertyValue(config.AdvancedPropConf.MF_PD_DocuSign_AccessCode))
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "MF_PD_DocuSign_AccessCode", "DocuSign Access Code property needs to be defined when access code is used.");
                }
            }
            if (needSignatureTypePasswordProperty)
            {
                if (!Helper.CheckPropertyValue(config.AdvancedPropConf.MF_PD_DocuSign_SignatureTypePassword))
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "MF_PD_DocuSign_SignatureTypePassword", "The DocuSign Signature Type Password property must be specified when EU Advanced One Time Password is in use.");
                }
            }
            // Non-empty text means either that unsupported types were found or that the provider
            // list could not be fetched; signatureProvidersFetched tells the two apart.
            if (errorMessageSignatureType.Length > 0)
            {
                if (signatureProvidersFetched)
                {
                    // The account may mix organizations with different providers, so this is
                    // issued as a warning carrying that caveat rather than as an error.
                    errorMessageSignatureType += "\nWhen the DocuSign account has organizations with different signature types, this warning can be incorrect.";
                    yield return new ValidationFinding(ValidationFindingType.Warning, "DocuSign signature types are faulty.", "DocuSign signature type is not supported by current DocuSign account.\n\n" + errorMessageSignatureType);
                }
                else
                {
                    yield return new ValidationFinding(ValidationFindingType.Warning, "DocuSign signature types could not be fetched.", "Signature types could not be fetched from DocuSign.\n" + errorMessageSignatureType);
                }
            }
        }

        private const string UnsupportedSignatureTypeMessage = "DocuSign signature type is not supported by current DocuSign account.";

        /// <summary>
        /// Maps a signature type to its DocuSign provider name and looks for that name in the
        /// account's provider list, ignoring case. DocuSignDefault needs no provider and is always
        /// accepted, and a value outside the switch returns false. Example: EUAdvanced is accepted
        /// when the list holds UniversalSignaturePen_OpenTrust_Hash_TSP in any letter case.
        /// </summary>
        protected static bool IsSupportedSignatureType(List<AccountSignatureProvider> supportedSignatureProviders, SignatureType signatureType)
        {
            string providerName;
            switch (signatureType)
            {
                case SignatureType.DocuSignDefault:
                    providerName = ""; break;
                case SignatureType.DSEmail:
                    providerName = MFDocuSign.DsEmailProviderName; break;
                case SignatureType.DSElectronic:
                    providerName = MFDocuSign.DsElectronicProviderName; break;
                case SignatureType.EUAdvanced:
                    providerName = MFDocuSign.EuAdvancedProviderName; break;
                // Shares its provider with EUAdvanced. The one-time password is supplied
                // separately, as the password passed to AddSigners.
                case SignatureType.EUAdvancedOneTimePassword:
                    providerName = MFDocuSign.EuAdvancedProviderName; break;
                case SignatureType.IDnow:
                    providerName = MFDocuSign.IdNowProviderName; break;
                case SignatureType.SignerHeldEUQualified:
                    providerName = "UniversalSignaturePen_Signer_Held_EU_Qualified"; break;
                default:
                    return false;
            }
            // The empty provider name of DocuSignDefault is never compared, because the first
            // operand already returns true.
            return signatureType == SignatureType.DocuSignDefault ||
                    supportedSignatureProviders.Exists(asp => String.Equals(asp.SignatureProviderName, providerName, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Runs after an admin saves the configuration. The metadata cache is refreshed first so
        /// that validation sees the current vault structure. Tokens and workflow caches are rebuilt
        /// only when their inputs changed, and a broadcast then tells other servers to reload.
        /// </summary>
        protected override void OnConfigurationUpdated(Configuration oldConfiguration, bool isValid, bool updateExternals)
        {
            // The stored version is not updated here, so the cache is reinitialized on every later
            // update until StartApplication records the version again.
            if (VaultMetaDataStructureVersionID != PermanentVault.GetMetadataStructureVersionID())
            {
                ReinitializeMetadataStructureCache(PermanentVault);
            }

            if (IsValid(PermanentVault))
            {
                // Tokens depend only on the integration user and the demo-environment switch, so
                // other edits keep the cached tokens.
                if (oldConfiguration.DocuSign_UserId != Configuration.DocuSign_UserId
                    || oldConfiguration.AdvancedConf.DocuSign_Use_Demo_Environment != Configuration.AdvancedConf.DocuSign_Use_Demo_Environment)
                {
                    TokenProvider.Reset();
                    TokenProvider.GetIntegrationTokens();

                    GetAzureConfiguration(true);
                }
                // Workflow caches are rebuilt only for a valid configuration. An invalid save
                // leaves the previous caches in place while SuccessfullyStarted becomes false.
                if (oldConfiguration.DocuSign_Workflow_Conf != Configuration.DocuSign_Workflow_Conf)
                {
                    GetAllWorkflowConfigurations();
                    objectRange = objectRange ?? new MFObjectIDRange(PermanentVault);
                }
                SuccessfullyStarted = true;
            }
            else
            {
                SuccessfullyStarted = false;
            }
            // Sent whether or not the configuration is valid, so every server reloads the same
            // saved state.
            SendBroadcastConfigurationChange();
        }

        /// <summary>
        /// Set from configuration validity on each configuration update. The constructor starts it
        /// as true.
        /// </summary>
        private bool SuccessfullyStarted { get; set; }
        /// <summary>
        /// Checked before any send or fetch. It starts true; SetApplicationLicense can set it
        /// either way, while the recurring licence check can only set it to false.
        /// </summary>
        public bool IsLicenseValid {  get; set; }

        /// <summary>
        /// DocuSign helper used for envelopes, voids, retrieval and user lookups. It is rebuilt in
        /// CustomValidation.
        /// </summary>
        private MFDocuSign MFDocuSign { get; set; }
        /// <summary>
        /// Stored minimum and maximum IDs of objects sent for signing, plus the time of the last
        /// segmented search. Created in ValidateVault, replaced when a workflow send updates the
        /// range, and read by the object searches.
        /// </summary>
        private MFObjectIDRange objectRange { get; set; }

        private Dictionary<string, MFDocuSign> AdditionalMFDocuSign { get; set; }

        private AzureConfiguration azureConfiguration { get; set; }

        private DocuSignTokenProvider tokenProvider;

        /// <summary>
        /// Returns the integration tokens the provider currently holds, without asking it for new
        /// ones.
        /// </summary>
        public DocuSignTokens DocuSignTokens => TokenProvider.CurrentIntegrationTokens;

        /// <summary>
        /// Created on first use. LazyInitializer may run the factory more than once under a race
        /// but keeps a single instance. The provider receives lambdas rather than values, so the
        /// user ID it reads comes from whatever configuration is current when it asks.
        /// </summary>
        private DocuSignTokenProvider TokenProvider => LazyInitializer
            .EnsureInitialized(ref tokenProvider, () =>
                new DocuSignTokenProvider(
                    requestTokens: userId => DocuSignAuthorization.RequestTokens(this, userId),
                    getIntegrationUserId: () => CurrentConfiguration().DocuSign_UserId));

        public DocuSignTokens GetIntegrationTokens() { return TokenProvider.GetIntegrationTokens(); }

        /// <summary>
        /// Asks the cloud function only when nothing is cached or the caller says the user or
        /// environment changed.
        /// </summary>
        private AzureConfiguration GetAzureConfiguration(in bool forceRefresh)
        {
            if (azureConfiguration == null || forceRefresh)
                azureConfiguration = MFAzureBridge.CallAzureFunction<AzureConfiguration>(this, "GetAzureConfiguration", new List<KeyValuePair<string, string>>());
            return azureConfiguration;
        }

        /// <summary>
        /// Metadata structure version captured at start. It is compared on every configuration
        /// update to decide whether the metadata cache must be reinitialized.
        /// </summary>
        public int VaultMetaDataStructureVersionID { get; set; }

        protected override SecureConfigurationManager<Configuration> GetConfigurationManager()
        {
            return new SecureConfigurationManager<Configuration>
            (
                "DocuSignVaultApp",                                                //Application ID:  set in the constructor, or as a part of the constructor call.
                "Config",                                                       //Secure storage key.
                SecurityAttribute.UserLevel.SystematicAdministrator,           //Defaults to "SystematicAdministrator" (this value is the actual *value*, not the configuration key).
                null                                                            //Uses the default resource manager for this Assembly to load any locale-specific overrides
            );
        }

        /// <summary>
        /// Returns an empty string when an integration access token is available, otherwise a
        /// user-readable reason. API errors are formatted as code:message before translation. The
        /// send, void and fetch paths all call this first and stop on a non-empty result.
        /// </summary>
        public string ConfirmDocuSignApiConnection()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(TokenProvider.GetIntegrationTokens()?.AccessToken))
                {
                    return "Access token is not available";
                }
            }
            catch (ApiException e)
            {
                var errorMessage = string.Format("{0}:{1}", e.ErrorCode, e.Message);
                return DocuSignAuthorization.UserReadableErrorMessage(errorMessage);
            }
            catch (System.Exception e)
            {
                return DocuSignAuthorization.UserReadableErrorMessage(e.Message);
            }

            return "";
        }

        /// <summary>
        /// Builds the admin dashboard. Because it refreshes every few seconds and calls the
        /// connection check each time, every refresh also requests the integration tokens from the
        /// provider.
        /// </summary>
        public override string GetDashboardContent(IConfigurationRequestContext context)
        {
            string errorMsg = ConfirmDocuSignApiConnection();

            var status = new StatusDashboard();
            status.RefreshInterval = 5; // Reload the dashboard every 5 seconds.
            status.ShowUserErrors = true;

            // The running assembly's version is shown in the heading.
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var welcomePanel = new DashboardPanel() { InnerContent = new DashboardCustomContent("<h1>M-Files for DocuSign v." + version + "</h1>This application integrates DocuSign and M-Files." +
                            "<br/>Allowing vault users to send documents from M-Files to DocuSign and request recipients to complete an action, such as signing the document, in DocuSign." +
                            "<br/>When a vault user sends a document for signing, the recipients get an email notification from DocuSign." +
                            "<br/>The document and its metadata, such as the status, are updated in M-Files when a recipient completes an action in DocuSign.")
            };
            status.Contents.Add(welcomePanel);

            // The panel receives the connection result and the authenticate command, whose handler
            // StartApplication attaches.
            var authenticationPanel = DocuSignDashboardHelper.GetAuthenticationPanel(errorMsg, cmdHeaderButtonCommandAuthenticate);
            status.Contents.Add(authenticationPanel);

            var link = "https://www.docusign.com/";
            var companyPanel = new DashboardPanel()
            {
                InnerContent = new DashboardCustomContent("<a href='" + link + "' target='_New'><h1>DocuSign</h1>The way the world agrees&trade;<br/>" + link + "</a>")
            };
            status.Contents.Add(companyPanel);

            return MFiles.VAF.Configuration.Domain.Dashboards.DashboardHelper.ToXmlString(status.Contents, false);
        }

        /// <summary>
        /// Rewrites the stored configuration JSON before the base class loads it, so the removed
        /// settings never reach the typed configuration. Any error, including lack of save
        /// permission or unparsable JSON, is swallowed, and loading continues with the stored text.
        /// </summary>
        protected override void PopulateConfigurationObjects(Vault vault)
        {
            try
            {
                var json = ConfManager.LoadText(vault);
                // The comparison is textual, so a stored document whose formatting differs from
                // Json.NET's indented output is also saved back, even when nothing was removed.
                var newJson = UpgradeConfigurations(json);
                if (json != newJson)
                {
                    // This will fail if the user does not have permissions to save.
                    ConfManager.Save(vault, newJson);
                }
            }
            catch (Exception)
            {
            }

            // Load the full configuration.
            base.PopulateConfigurationObjects(vault);
        }

        /// <summary>
        /// Installs two client applications from the working directory before the base
        /// initialization. Each is attempted independently. A missing file is logged, and an
        /// already-installed error is not logged.
        /// </summary>
        protected override void InitializeApplication(Vault vault)
        {
            try
            {
                string vaultapp1 = "DocuSignUIextV2.mfappx";
                if (System.IO.File.Exists(vaultapp1))
                {
                    vault.CustomApplicationManagementOperations.InstallCustomApplication(vaultapp1);
                }
                else
                {
                    SysUtils.ReportErrorToEventLog("File: " + vaultapp1 + " does not exist.");
                }
            }
            catch (Exception ex)
            {
                if (!MFUtils.IsMFilesAlreadyExistsError(ex))
                {
                    SysUtils.ReportErrorToEventLog(ex.Message);
                }
            }

            try
            {
                string vaultapp2 = "DocuSignUIext.mfappx";
                if (System.IO.File.Exists(vaultapp2))
                {
                    vault.CustomApplicationManagementOperations.InstallCustomApplication(vaultapp2);
                }
                else
                {
                    SysUtils.ReportErrorToEventLog("File: " + vaultapp2 + " does not exist.");
                }
            }
            catch (Exception ex)
            {
                if (!MFUtils.IsMFilesAlreadyExistsError(ex))
                {
                    SysUtils.ReportErrorToEventLog(ex.Message);
                }
            }
            // Base initialization runs last, after both install attempts, whatever their outcome.
            base.InitializeApplication(vault);
        }

        /// <summary>
        /// Parses the stored JSON, drops the top-level DocuSign_Username and DocuSign_Password keys
        /// if they are present, and returns the document re-serialized with Json.NET's default
        /// indentation. Input that is not a JSON object throws, and PopulateConfigurationObjects
        /// swallows that exception.
        /// </summary>
        public static string UpgradeConfigurations(string configJson)
        {
            var jObject = Newtonsoft.Json.Linq.JObject.Parse(configJson);
            jObject.Property("DocuSign_Username")?.Remove();
            jObject.Property("DocuSign_Password")?.Remove();

            return jObject.ToString();
        }

        /// <summary>
        /// Sets process-wide prerequisites before any vault work: the Aspose licence for PDF
        /// handling, the scratch folder, and the TLS protocols used by every outgoing HTTPS call in
        /// the process. Startup flags begin true, and a failure to create the licence manager is
        /// only logged.
        /// </summary>
        public VaultApplication()
        {
            // Instantiate Aspose license
            License license = new Aspose.Pdf.License();

            // Loads the Aspose licence under the given name. An exception here is not caught and
            // stops construction.
            license.SetLicense("DocuSignVaultApp.Aspose.Total.lic");

            // Set directory
            System.IO.Directory.CreateDirectory(DirectoryPath);

            // Restore TLS support removed from .NET Framework 4.5.2, .NET Framework 4.6, .NET Framework 4.6.1 and .NET Framework 4.6.2 in the Windows 10 May 2019 Update (v1903)
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Both flags start true; configuration validation and the licence checks lower them
            // later.
            this.SuccessfullyStarted = true;
            this.IsLicenseValid = true;
            try
            {
                // A failure is logged under the application's event source and construction
                // continues.
                this.License = new MFDocuSignLicenseManager();
            }
            catch (Exception e)
            {
                SysUtils.ReportErrorToEventLog(EventSourceIdentifier, e.Message);
            }
        }

        /// <summary>
        /// Appends the authenticate command to the base commands so the dashboard button can invoke
        /// it.
        /// </summary>
        public override IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
        {
            // Call the base implementation to fetch any custom commands from the
            //  configuration, and then add our own.

            return new List<CustomDomainCommand>(base.GetCommands(context))
                {
                    cmdHeaderButtonCommandAuthenticate
                };
        }

        /// <summary>
        /// Builds a client on the integration tokens' account base URI and returns the first
        /// account of the token owner, or null when the user info lists none.
        /// </summary>
        public DocuSign.eSign.Client.Auth.OAuth.UserInfo.Account GetAccount()
        {
            DocuSignTokens tokens = GetIntegrationTokens();

            // Create new DS API client
            DocuSignClient client = new DocuSignClient(tokens.AccountBaseUri, proxy: null);
            var userInfo = client.GetUserInfo(tokens.AccessToken);

            // Get first account (should only be one)
            return userInfo.Accounts.FirstOrDefault<DocuSign.eSign.Client.Auth.OAuth.UserInfo.Account>();
        }

        public override void SetAuthenticationData(string authenticationData)
        {
            base.SetAuthenticationData(authenticationData);
        }

        /// <summary>
        /// Loads the licence text only if a licence manager exists, then maps its status to
        /// IsLicenseValid. Valid and trial allow sending. Every other status, including
        /// standalone-licensed, disables sending and is logged as an error.
        /// </summary>
        public override void SetApplicationLicense(string license)
        {
            if (this.License != null)
            {
                this.License.Load(license, this.PermanentVault, false);
            }

            // Check the license state and show it in the Admin
            switch (this.License.LicenseStatus)
            {
                case MFApplicationLicenseStatus.MFApplicationLicenseStatusValid:

                    SysUtils.ReportInfoToEventLog("Application is licensed.");
                    this.IsLicenseValid = true;
                    break;
                case MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial:

                    SysUtils.ReportToEventLog("Application is running in a trial mode.", System.Diagnostics.EventLogEntryType.Warning);
                    this.IsLicenseValid = true;
                    break;
                default:

                    SysUtils.ReportToEventLog(string.Format("Application is in an unexpected state: {0}.", this.License.LicenseStatus), System.Diagnostics.EventLogEntryType.Error);
                    this.IsLicenseValid = false;
                    break;
            }
        }
        /// <summary>
        /// Startup order matters. The metadata version is recorded, the licence is evaluated,
        /// ValidateVault builds the workflow caches and object range, and then the signature-type
        /// value list and the authenticate button are set up. Any exception stops the remaining
        /// steps and is logged with the vault name and GUID.
        /// </summary>
        protected override void StartApplication()
        {
            try
            {
                VaultMetaDataStructureVersionID = PermanentVault.GetMetadataStructureVersionID();

                this.CheckDocuSignLicenseStatusChanges();

                this.ValidateVault();

                // Helper.debug controls extra detail in log messages, such as the checked-out user
                // name reported by UploadToMFiles.
                Helper.debug = Configuration.AdvancedConf.DocuSign_Write_Debug_Information;

                // Creates the envelope-specific signature-type value list once per vault. Later
                // starts find it by alias and do nothing.
                CreateSignatureTypeValueList();

                //Configure button
                cmdHeaderButtonCommandAuthenticate.ID = "cmdButtonCommand__Authenticate";
                // Runs when an admin clicks the dashboard button. It adds a directive asking the
                // client to run an OAuth authorization with the endpoint, client ID, redirect URI
                // and scope from the Azure configuration. Errors are only logged, so the click
                // then produces no directive.
                cmdHeaderButtonCommandAuthenticate.Execute = (c, o) =>
                {
                    try
                    {
                        var directive = new AuthenticateUser();

                        AzureConfiguration azure = GetAzureConfiguration(false);

                        // The request is marked as the default, scope-dependent option and carries
                        // this application's GUID as its repository ID. The five configuration
                        // entries are passed to the OAuth provider assembly as given.
                        var oAuthDetails = new MFiles.VAF.Configuration.Domain.AuthenticationRequest
                        {
                            AccountIdentifier = "common",
                            RepositoryId = ApplicationDefinition.Guid.ToString(),
                            Name = "DocuSign.Authentication",
                            AssemblyName = "MFiles.AuthenticationProviders.OAuth",
                            IsDefault = true,
                            IsScopeIndependent = false,
                            Configuration = new Dictionary<string, string>()
                            {
                                {"AuthorizationOnly", "true"},
                                {"AuthorizationEndpoint", azure.AuthorizationEndpoint},
                                {"ClientID", azure.ClientId},
                                {"RedirectUri", azure.RedirectUri},
                                {"Scope", azure.Scope}
                            }
                        };

                        // Customize the authentication data used by the M-Files desktop directive.
                        directive.AuthenticationOptions.Add(oAuthDetails);

                        // Add the directive.
                        o.Directives.Add(directive);
                    }
                    catch (Exception e)
                    {
                        SysUtils.ReportToEventLog(string.Format("The authentication directive failed: \n\n{0}", e), System.Diagnostics.EventLogEntryType.Error);

                    }
                };

            }
            catch (Exception e)
            {
                // Something wrongs, unable to start the app properly...
                SysUtils.ReportErrorMessageToEventLog(@"Vault application failed to start correctly in vault " + PermanentVault.Name + " " + PermanentVault.GetGUID()+ ". See preceding errors for details. For more information, contact your M-Files administrator.", e);
            }
        }
        /// <summary>
        /// Re-evaluates the licence against the vault. Valid, trial and standalone-licensed
        /// statuses leave IsLicenseValid unchanged; any other status logs an error and sets it to
        /// false. Nothing here sets it back to true, so recovery needs SetApplicationLicense.
        /// </summary>
        public void CheckDocuSignLicenseStatusChanges()
        {
            this.License.Evaluate(this.PermanentVault, true);

            // Check the license state and show it in the Admin
            switch (this.License.LicenseStatus)
            {
                case MFApplicationLicenseStatus.MFApplicationLicenseStatusStandaloneLicensed:
                case MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial:
                case MFApplicationLicenseStatus.MFApplicationLicenseStatusValid:
                    break;
                default:
                    SysUtils.ReportToEventLog(string.Format("Application is in an unexpected state: {0}.", this.License.LicenseStatus), System.Diagnostics.EventLogEntryType.Error);
                    this.IsLicenseValid = false;
                    break;
            }
        }

        /// <summary>
        /// Returns a JSON array of three booleans, read by the client by position: quick send
        /// enabled, restricted to users with edit rights, and whether the server is at least
        /// version 24.2.13419. Example: [true,false,true].
        /// </summary>
        [VaultExtensionMethod("GetButtonConfiguration", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        string GetButtonConfiguration(EventHandlerEnvironment env)
        {
            var quickSendEnabled = this.Configuration.QuickSendAndSignPropConf.DocuSign_Quick_Send_and_Sign_Enabled;
            var editPermissionRequired = this.Configuration.QuickSendAndSignPropConf.QuickSendAndSignRestrictionPropConf.DocuSign_Show_Only_With_Edit_Permission_Enabled;
            var minimumModernVersion = new MFilesVersionClass { Major = 24, Minor = 2, Build = 13419 };
            var isModern = this.PermanentVault.GetServerVersionOfVault().CompareTo(minimumModernVersion) >= 0; // new WebUI is supported only on >=24.2 versions.
            return JsonConvert.SerializeObject(new List<bool> { quickSendEnabled, editPermissionRequired, isModern });
        }

        /// <summary>
        /// Returns the workflow state IDs in which quick send is allowed, as a JSON array in
        /// configuration order. An empty list serializes as [].
        /// </summary>
        [VaultExtensionMethod("GetWorkflowStatesConfiguration", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        string GetWorkflowStatesConfiguration(EventHandlerEnvironment env)
        {
            var list = new List<int>();
            foreach (var item in Configuration.QuickSendAndSignPropConf.QuickSendAndSignRestrictionPropConf.AllowedStates)
            {
                list.Add(item.DocuSign_Enabled_Workflow_State);
            }
            return JsonConvert.SerializeObject(list);
        }

        /// <summary>
        /// Returns the object type IDs allowed for quick send, in the same JSON array form as the
        /// allowed states.
        /// </summary>
        [VaultExtensionMethod("GetObjectTypesConfiguration", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        string GetObjectTypesConfiguration(EventHandlerEnvironment env)
        {
            var list = new List<int>();
            foreach (var item in Configuration.QuickSendAndSignPropConf.QuickSendAndSignRestrictionPropConf.AllowedObjectTypes)
            {
                list.Add(item.DocuSign_Enabled_Type);
            }
            return JsonConvert.SerializeObject(list);
        }

        /// <summary>
        /// Collects the object's PDF files, converts them through MFDocuSignDocumentsOutgoing into
        /// DocuSign documents, and asks MFDocuSign to create the envelope with the subject and body
        /// read from the object's properties. The envelope ID and status-change time come back
        /// through the ref parameters. The return value goes to the quick-send caller unchanged.
        /// </summary>
        string CreateEnvelope(ObjectVersionAndProperties objVersionAndProperties, string accountId, DocuSignTokens senderTokens, ref string envelopeId, ref string statusChanged)
        {

            List<MFDocuSignObjectFile> files = new List<MFDocuSignObjectFile>();

            foreach (ObjectFile dataBaseFile in objVersionAndProperties.VersionData.Files)
            {
                // The extension is compared without a dot and ignoring case. The configured
                // summary document is excluded by exact title match, so only the object's own PDFs
                // are sent.
                if (dataBaseFile.Extension.ToLower() == "pdf"
                        && dataBaseFile.Title != Configuration.AdvancedConf.DocuSign_Summary_Document_Name)
                {
                    files.Add(new MFDocuSignObjectFile(dataBaseFile));
                }
            }

            // The object does not contain any PDF documents to be sent for signing.
            if (files.Count == 0)
            {
                throw new InformationalException("The object does not contain any PDF documents to be sent for signing.");
            }
            // Documents are built on the permanent vault session, not the calling user's.
            using MFDocuSignDocumentsOutgoing mfDocumentsOutgoing = new MFDocuSignDocumentsOutgoing(PermanentVault, files, DirectoryPath, Configuration);
            List<DocuSign.eSign.Model.Document> documents = mfDocumentsOutgoing.ToDocuSignDocuments();
            return MFDocuSign.CreateEnvelope(documents, accountId, GetDocuSignMessage(objVersionAndProperties.Properties), GetDocuSignBodyMessage(objVersionAndProperties.Properties), senderTokens, ref envelopeId, ref statusChanged);
        }

        /// <summary>
        /// Quick send for one object. It checks the licence, the edit-right restriction and the
        /// DocuSign connection, reads the object, and rejects objects already in a DocuSign
        /// workflow or already holding an envelope ID. It then chooses between the user's own
        /// DocuSign account and the integration account. Returns the envelope result, a consent
        /// URL, or an empty string when reading failed; a failed send is logged and thrown.
        /// </summary>
        [VaultExtensionMethod("OpenSenderView", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        string OpenSenderView(EventHandlerEnvironment env)
        {
            if (!this.IsLicenseValid)
            {
                // DocuSign vault application license is in an invalid state. Please check the license status.
                throw new InformationalException("The DocuSign vault application license is in an invalid state. Please check the license status.");
            }

            // Applies only when the edit-permission restriction is on; then a user whose licence
            // allows no modifications is refused.
            if (Configuration.QuickSendAndSignPropConf.QuickSendAndSignRestrictionPropConf.DocuSign_Show_Only_With_Edit_Permission_Enabled
                    && !env.CurrentUserSessionInfo.LicenseAllowsModifications)
            {
                // The document cannot be sent for signing because the user license does not allow sending.
                throw new InformationalException("The user license does not allow sending because edit permission is needed. Please check user license type.");
            }

            string errorMsg = ConfirmDocuSignApiConnection();
            if (!string.IsNullOrEmpty(errorMsg))
            {
                throw new InformationalException("The document can't be sent for signing because the connection to DocuSign can't be established.\n\n" + errorMsg + ". \nPlease contact your M-Files administrator.");
            }

            ObjectVersionAndProperties objectVersionAndProperties;
            try
            {
                // Input is a JSON array of three numeric strings, which become the ObjVerEx
                // arguments in that order. Malformed input falls into the general catch, which
                // logs and returns an empty string.
                var input = JsonConvert.DeserializeObject<string[]>(env.Input);
                ObjVerEx objVerEx = new ObjVerEx(env.Vault, Convert.ToInt32(input[0]), Convert.ToInt32(input[1]), Convert.ToInt32(input[2]));

                // Checked-out objects are refused. UpdateState, which records the envelope
                // afterwards, skips objects checked out to anyone but the server account.
                if (env.Vault.ObjectOperations.IsObjectCheckedOut(objVerEx.ObjID, false))
                {
                    throw new InformationalException("The document can't be sent for signing because it is checked out.");
                }

                // Read the object in the calling user's session so that the user's own object permissions apply.
                env.Vault.ObjectOperations.GetObjectVersionAndProperties(objVerEx.ObjVer, false);

                // After the user-session read succeeds, the data used for sending is read again
                // with the permanent vault session.
                objectVersionAndProperties = PermanentVault.ObjectOperations.GetObjectVersionAndProperties(objVerEx.ObjVer, false);
            }
            catch (InformationalException)
            {
                throw;
            }
            catch (Exception)
            {
                // Any other read failure, including lack of permission in the user session, ends
                // here: it is logged and the client gets an empty result.
                SysUtils.ReportErrorToEventLog("The document can't be sent for signing because M-Files doesn't know which file to send. If the issue continues, contact your M-Files administrator.");
                return "";
            }

            // The lookup read from property 38 is compared with the configured workflow IDs. A
            // match means the object is handled by that workflow, so quick send is refused.
            var property = objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow);

            if (property != null && !property.Value.IsNULL() && allWorkflowIDs.Contains(property.Value.GetLookupID()))
            {
                throw new InformationalException("The document is part of existing DocuSign workflow. If you want to send for signing please remove DocuSign workflow from the document or use the Send and Sign with Workflow. For more information, contact your M-Files administrator.");
            }

            // A non-empty envelope ID means an envelope already exists for this object, and the
            // user must clear it before resending.
            property = objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID);

            if (property != null && !property.Value.IsNULL() && !String.IsNullOrEmpty(property.Value.DisplayValue))
            {
                throw new InformationalException("The document Envelope ID is filled already. If you want to resend for signing please remove the current Envelope ID. For more information, contact your M-Files administrator.");
            }

            // The integration user's first DocuSign account is the account used for both sender
            // choices.
            string accountId = GetAccount().AccountId;
            string userId = "";

            string email = "";
            try
            {
                // A missing email is only logged. With an empty email, UserCanQuickSend returns
                // false and the integration account may be used instead.
                email = VaultHelper.GetEmailForCurrentUser(env);
            }
            catch (System.Exception)
            {
                Helper.ReportInfoToEventLog("M-Files was not able to get the email address of the current user.");
            }

            // When integration sending is forced, the user account is never checked. Otherwise a
            // user who may send uses their own tokens, and a user who may not is refused unless
            // default integration sending is enabled. Example: force off, user lacks send rights,
            // default on: the integration tokens are used.
            var quickSendCanSend = false;
            if (!Configuration.QuickSendAndSignPropConf.DocuSign_Force_Integration_Account_Sending)
            {
                quickSendCanSend = UserCanQuickSend(accountId, email, ref userId);
                if (!quickSendCanSend && !Configuration.QuickSendAndSignPropConf.DocuSign_Default_Integration_Account_Sending_Enabled)
                {
                    // An empty userId means no active DocuSign user was found for the email, which
                    // selects the no-account message.
                    if (string.IsNullOrEmpty(userId))
                    {
                        throw new InformationalException("The document can't be sent for signing because you have no DocuSign account, and you're not allowed to use the integration user account for sending.");
                    }
                    throw new InformationalException("The document can't be sent for signing. Your DocuSign account doesn't have permissions to send, and you're not allowed to use the integration user account for sending.");
                }
            }

            string result = "";
            try
            {
                var senderTokens = quickSendCanSend
                    ? TokenProvider.GetUserTokens(userId)
                    : TokenProvider.GetIntegrationTokens();

                // Thrown as InformationalException, so the catch below rethrows it to the user
                // unless its text contains consent_required.
                if (string.IsNullOrWhiteSpace(senderTokens?.AccessToken))
                {
                    throw new InformationalException("The document can't be sent for signing because the connection to DocuSign can't be established.\n\nAccess token is not available. \nPlease contact your M-Files administrator.");
                }

                string envelopeId = "";
                string statusChanged = "";
                // envelopeId and statusChanged are filled by the envelope call and then written to
                // the object.
                result = CreateEnvelope(objectVersionAndProperties, accountId, senderTokens, ref envelopeId, ref statusChanged);

                try
                {
                    // Records the envelope ID, the status created and the status-change time. The
                    // sender name is written only when the user's own account sent. A failure here
                    // is logged but not thrown, because the envelope already exists in DocuSign.
                    UpdateState(PermanentVault, objectVersionAndProperties, envelopeId, "created", statusChanged
                        , quickSendCanSend ? VaultHelper.GetFullNameForCurrentUser(env) : "");
                }
                catch (System.Exception e)
                {
                    SysUtils.ReportErrorMessageToEventLog("The document metadata couldn't be updated after the document was sent for signing. If the issue continues, contact your M-Files administrator.\n", e);
                }
            }
            catch (InformationalException e)
            {
                // Both catches treat DocuSign's consent_required the same way: they log it and
                // return the consent URL, so the client can send the user to grant consent and
                // then retry.
                if (e.Message.Contains("consent_required"))
                {
                    SysUtils.ReportErrorMessageToEventLog("To continue, you must first get approval to send documents for signing. To do this, click OK and enter your DocuSign credentials. Then, send with DocuSign again.\n", e);
                    result = BuildConsentUrl();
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
                    result = BuildConsentUrl();
                }
                else
                {
                    // Other failures are logged and thrown, so the user is told that sending failed.
                    string whom = "";
                    if (quickSendCanSend)
                    {
                        whom = whom + " on behalf of " + email;
                    }
                    SysUtils.ReportErrorMessageToEventLog("The document can't be sent for signing with the integration user account" + whom + ". If the issue continues, contact your M - Files administrator.\n", e);
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Background sync run by the recurring task. It collects objects with open envelopes,
        /// retrieves their DocuSign state and documents, uploads each result, marks envelopes
        /// DocuSign reports missing as removed, and narrows the stored object-ID range when the
        /// search was complete. Every failure is logged, never thrown to the task.
        /// </summary>
        public void FetchDocuSignSignatureChanges()
        {

            if (Monitor.TryEnter(LockFetchChanges))
            {
                try
                {
                    // The fetch switch, a valid licence and a working connection are all required.
                    // Each early return still releases the lock through finally.
                    if (!Configuration.AdvancedConf.DocuSign_Fetch_Signed_Documents)
                    {
                        return;
                    }
                    if (!this.IsLicenseValid)
                    {
                        return;
                    }

                    string errorMsg = ConfirmDocuSignApiConnection();
                    if (!string.IsNullOrEmpty(errorMsg))
                    {
                        SysUtils.ReportErrorToEventLog("The DocuSign API connection couldn't be set up.\n\n" + errorMsg);
                        return;
                    }

                    bool isNVSUpdateNeeded = true;
                    // The search may clear isNVSUpdateNeeded when its results were partial, which
                    // keeps the stored range from being narrowed on incomplete data.
                    Dictionary<string, ObjectVersionAndProperties> envObjDict = ObjectsSentForSigning(ref isNVSUpdateNeeded);

                    // Filled by Retrieve with the API query limit, the remaining queries and the
                    // next reset time, in that order, for the log line below.
                    string[] apiInfo = new string[3];
                    if (envObjDict.Any())
                    {
                        List<MFDocuSignDocumentsIncoming> envelopeDocsList = new List<MFDocuSignDocumentsIncoming>();
                        List<string> missingEnvelopesOnServer = new List<string>();

                        // Uploads run only when Retrieve returned a list. A thrown exception or a
                        // null result skips both the uploads and the removed-envelope marking.
                        bool retrieveSucceeded = false;
                        try
                        {
                            // Retrieve receives the open objects and all workflow and Sent for
                            // Signing state IDs. It fills missingEnvelopesOnServer, whose entries
                            // are marked removed below, and apiInfo.
                            envelopeDocsList = MFDocuSign.Retrieve(envObjDict, Configuration, allWorkflowIDs.ToArray(), allSentForSigningStateIDs.ToArray(), ref missingEnvelopesOnServer, ref apiInfo);
                            if (envelopeDocsList != null)
                            {
                                retrieveSucceeded = true;
                            }

                        }
                        catch (System.Exception e)
                        {
                            SysUtils.ReportErrorMessageToEventLog("The envelope status couldn't be updated from DocuSign to the vault " + PermanentVault.Name + " " + PermanentVault.GetGUID() + ". If the issue continues, contact your M-Files administrator.\n", e);
                            foreach (MFDocuSignDocumentsIncoming item in envelopeDocsList)
                            {
                                item.Dispose();
                            }
                        }

                        if (retrieveSucceeded)
                        {
                            // Per-envelope failures do not stop the loop. Example: with five
                            // failures, the first three are logged in detail, the fourth logs one
                            // summary line, and the fifth is silent.
                            int numberOfErrors = 0;
                            int numberOfErrorsToReport = 3;
                            foreach (MFDocuSignDocumentsIncoming mfDocs in envelopeDocsList)
                            {
                                try
                                {
                                    // Each result is matched to its object through the envelope-ID
                                    // key built by the search. Uploads run on the permanent vault
                                    // session.
                                    UploadToMFiles(mfDocs, envObjDict[mfDocs.Envelope.EnvelopeId], PermanentVault);
                                }
                                catch (System.Exception e)
                                {
                                    if (numberOfErrors == numberOfErrorsToReport)
                                    {
                                        SysUtils.ReportErrorToEventLog("Some files couldn't be uploaded. Only the first three of these files are shown in the log. For more information, see the previous log messages.");
                                    }
                                    else if (numberOfErrors < numberOfErrorsToReport)
                                    {
                                        SysUtils.ReportErrorMessageToEventLog("The envelope " + mfDocs.Envelope.EnvelopeId + " for " + Helper.ObjVerToString(envObjDict[mfDocs.Envelope.EnvelopeId].ObjVer) + " couldn't be uploaded.\n", e);
                                    }
                                    numberOfErrors++;
                                }
                            }
                            // All downloaded document sets are disposed after every upload
                            // attempt, including the failed ones.
                            foreach (MFDocuSignDocumentsIncoming mfDocs in envelopeDocsList)
                            {
                                mfDocs.Dispose();
                            }

                            // Envelopes DocuSign reported as missing get the status removed with
                            // the current UTC time, through UpdateState, which only writes
                            // objects outside configured workflows.
                            foreach (var envelopeId in missingEnvelopesOnServer)
                            {
                                UpdateState(PermanentVault, envObjDict[envelopeId], "", "removed", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), "");
                            }

                            Helper.ReportInfoToEventLog(string.Format("DocuSign API query statuses are \"query limit\": {0},  \"queries remaining\": {1}, \"next reset time\": {2}.", apiInfo[0], apiInfo[1], apiInfo[2]));
                        }

                        // Narrowing only. Example: a stored range of 100 to 900 and open objects
                        // with IDs 150 to 700 move the range to 150 to 700; IDs outside the stored
                        // range never widen it here. The list is non-empty because envObjDict has
                        // entries.
                        if (isNVSUpdateNeeded)
                        {
                            List<ObjectVersionAndProperties> objVersionAndPropertiesList = envObjDict.Values.ToList();
                            objVersionAndPropertiesList.Sort((a, b) => a.ObjVer.ID.CompareTo(b.ObjVer.ID));
                            if (objVersionAndPropertiesList[0].ObjVer.ID > objectRange.ObjectRange.DocuSign_Object_Min_Value)
                            {
                                objectRange.ObjectRange.DocuSign_Object_Min_Value = objVersionAndPropertiesList[0].ObjVer.ID;
                                objectRange.NamedValues.Save(PermanentVault, objectRange.ObjectRange);
                            }
                            if (objVersionAndPropertiesList[objVersionAndPropertiesList.Count - 1].ObjVer.ID < objectRange.ObjectRange.DocuSign_Object_Max_Value)
                            {
                                objectRange.ObjectRange.DocuSign_Object_Max_Value = objVersionAndPropertiesList[objVersionAndPropertiesList.Count - 1].ObjVer.ID;
                                objectRange.NamedValues.Save(PermanentVault, objectRange.ObjectRange);
                            }
                        }
                        // Aggregate needs at least one key, which the enclosing Any check
                        // guarantees.
                        SysUtils.ReportInfoToEventLog(String.Format("Changes to the following DocuSign envelopes were requested: {0}", envObjDict.Keys.Aggregate((current, next) => current + ", " + next)));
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
                // TryEnter failed because another fetch still holds the lock, so this run is
                // skipped.
                SysUtils.ReportErrorToEventLog("An unexpected error occurred. If the issue persists, contact your M-Files administrator.");
            }
        }

        /// <summary>
        /// Runs before each check-in is finalized. It blocks duplicate envelope IDs, then detects
        /// whether the object is taking its workflow's send or void transition. A void asks
        /// DocuSign to void the envelope. A send uploads files and signers, writes envelope data
        /// back and widens the stored object-ID range. InformationalException reaches the user
        /// unchanged; other exceptions are wrapped and fail the check-in.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize)]
        public void BeforeCheckInChanges(EventHandlerEnvironment env)
        {
            try
            {
                // Runs for every check-in, even outside DocuSign workflows, so copying an envelope
                // ID from another object is refused everywhere.
                if (CheckDuplicateOfEnvelopeId(env))
                {
                    throw new InformationalException("Adding a duplicate value for Envelope ID is restricted.");
                }

                // Both flags stay false unless the object's workflow is configured and a
                // transition matches. triggerApi and isVoid then drive everything below.
                var triggerApi = false;
                var isVoid = false;
                WorkflowConfiguration configurationWorkflow = null;
                ObjectVersionAndProperties objectVersionAndProperties = env.Vault.ObjectOperations.GetObjectVersionAndProperties(env.ObjVer, false);

                // The lookups read from properties 38 and 99 are compared below with the
                // configured workflow IDs and the configured transition IDs.
                var workflowProperty = objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow);
                var stateTransitionProperty = objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition);

                if (workflowProperty != null && !workflowProperty.Value.IsNULL() && stateTransitionProperty != null && !stateTransitionProperty.Value.IsNULL())
                {
                    // check if init or void action starts
                    foreach (WorkflowConfiguration workConf in Configuration.DocuSign_Workflow_Conf)
                    {
                        // Only the configuration of the object's own workflow is considered.
                        if (workflowProperty.Value.GetLookupID() == workConf.MF_WF_DocuSign.ID)
                        {
                            int sendTransitionId = workConf.MF_SC_DocuSign_Unsigned_SentForSigning.ID;
                            int voidTransitionId = workConf.MF_SC_DocuSign_SentForSigning_VoidSigning.ID;

                            if (stateTransitionProperty.Value.GetLookupID() == sendTransitionId)
                            {
                                triggerApi = true;
                                configurationWorkflow = workConf;
                            }
                            if (stateTransitionProperty.Value.GetLookupID() == voidTransitionId)
                            {
                                // A void is requested only when the stored status is missing or
                                // not final. For an envelope already in a final state, the void is
                                // skipped and the transition goes ahead without contacting
                                // DocuSign.
                                if (!(objectVersionAndProperties.Properties.TryGetProperty(Configuration.MF_PD_DocuSign_Status.ID, out PropertyValue status) &&
                                    !status.Value.IsNULL() &&
                                    MFDocuSign.FinalState(status.GetValueAsUnlocalizedText())))
                                {
                                    isVoid = true;
                                }
                            }
                        }
                    }
                }

                // API is not initiated if DocuSign workflow is not entered
                if (!this.IsLicenseValid && (isVoid || triggerApi))
                {
                    // DocuSign vault application license is in an invalid state. Please check the license status.
                    throw new InformationalException("The DocuSign vault application license is in an invalid state. Please check the license status.");
                }
                // The licence and the connection are required only for a send or a void; other
                // check-ins pass without contacting DocuSign.
                if (isVoid || triggerApi)
                {
                    string errorMsg = ConfirmDocuSignApiConnection();
                    if (!string.IsNullOrEmpty(errorMsg))
                    {
                        throw new InformationalException("The DocuSign API connection couldn't be set up.\n\n" + errorMsg + ". \nFor more information, contact your M-Files administrator.");
                    }
                }

                if (isVoid)
                {
                    // The envelope ID to void comes from the object's current properties.
                    string envelopeId = objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope).GetValueAsUnlocalizedText();
                    string message;

                    // The void reason comes from the configured message property. If that property
                    // is absent or unreadable, or holds empty text, the configured default is
                    // used.
                    try
                    {
                        message = objectVersionAndProperties.Properties.GetProperty(Configuration.AdvancedPropConf.MF_PD_DocuSign_Void_Signing_Message).Value.GetValueAsUnlocalizedText();
                    }
                    catch
                    {
                        message = Configuration.AdvancedConf.DocuSign_Void_Signing_Message_Default;
                    }
                    if (string.IsNullOrEmpty(message))
                    {
                        message = Configuration.AdvancedConf.DocuSign_Void_Signing_Message_Default;
                    }
                    MFDocuSign.voidSigningProcess(envelopeId, message, objectVersionAndProperties, env.Vault);
                }
                if (triggerApi)
                {
                    List<MFDocuSignObjectFile> files = new List<MFDocuSignObjectFile>();

                    // Unlike quick send, every file of the object is collected here, PDF or not.
                    foreach (ObjectFile dataBaseFile in objectVersionAndProperties.VersionData.Files)
                    {
                        files.Add(new MFDocuSignObjectFile(dataBaseFile));
                    }

                    // With file-GUID replication on, a JSON map from each file GUID to its file ID
                    // is written to the mapping property on the version being checked in. If the
                    // object lacks that property, a new value is created and the addition is
                    // logged.
                    if (Configuration.AdvancedConf.DocuSign_Use_File_GUID_For_Replication)
                    {
                        Dictionary<string, int> fileGUIDDict = new Dictionary<string, int>();
                        foreach (ObjectFile dataBaseFile in objectVersionAndProperties.VersionData.Files)
                        {
                            fileGUIDDict.Add(dataBaseFile.FileGUID, dataBaseFile.ID);
                        }

                        PropertyValue mappingProperty = null;
                        if (Helper.CheckPropertyValue(Configuration.AdvancedPropConf.MF_PD_DocuSign_FilesIDMapping))
                        {
                            mappingProperty = objectVersionAndProperties.Properties.GetProperty(Configuration.AdvancedPropConf.MF_PD_DocuSign_FilesIDMapping.ID);
                        }
                        if (mappingProperty == null)
                        {
                            mappingProperty = new PropertyValue();
                            mappingProperty.PropertyDef = Configuration.AdvancedPropConf.MF_PD_DocuSign_FilesIDMapping;
                            SysUtils.ReportInfoToEventLog("Property " + Configuration.AdvancedPropConf.MF_PD_DocuSign_FilesIDMapping.ToString() + " was added to document object " + env.ObjVer.ID + " (to avoid this message in the future, add this property to the whole class).");
                        }

                        mappingProperty.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, JsonConvert.SerializeObject(fileGUIDDict, Newtonsoft.Json.Formatting.Indented));
                        env.Vault.ObjectPropertyOperations.SetProperty(env.ObjVer, mappingProperty);
                    }
                    // Lets files whose content did not change since the previous version keep the
                    // previous file version number before the documents are built.
                    UpdateFileVersions(env.Vault, env.ObjVerEx, ref files);

                    // An object that already has an envelope ID is refused even while entering the
                    // send transition, so an envelope is never created twice for it.
                    var property = objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID);
                    if (property != null && !property.TypedValue.IsNULL() && property.TypedValue.Value.ToString() != "")
                    {
                        throw new InformationalException("The DocuSign envelope property has already been filled and the document has been sent for signing. For more information, contact your M-Files administrator.");
                    }

                    // Reads the disable-routing property as a boolean. A missing or non-boolean
                    // value keeps routing enabled and only logs an info message.
                    bool disableDocuSignRouting = false;

                    MFIdentifier disableRoutingProperty = Configuration.AdvancedPropConf.MF_PD_DocuSign_DisableDocuSignRouting;
                    if (disableRoutingProperty != null)
                    {
                        if (bool.TryParse(objectVersionAndProperties.Properties.GetProperty( disableRoutingProperty.ID)?.TypedValue?.Value?.ToString(), out bool isDocuSignRoutingDisabled))
                        {
                            disableDocuSignRouting = isDocuSignRoutingDisabled;
                        }
                        else
                        {
                            SysUtils.ReportInfoToEventLog($"Property {disableRoutingProperty} is missing from document object {env.ObjVer.ID}");
                        }
                    }

                    // Passed to AddSigners as the routing order. It advances for every configured group, empty or
                    // not, so a group's index equals its position in the configuration.
                    int routingOrder = 0;
                    MFDocuSignSigners mfSigners = new MFDocuSignSigners(Configuration);

                    // Dynamic placeholders from any earlier send are cleared before signers are
                    // added for this envelope.
                    MFTags.ClearAllDynamicPlaceholders();

                    // The workflow is read from the version being checked in, and it decides which
                    // signer groups, tracking properties and restricted-document groups apply.
                    int currentWorkflowID = env.Vault.ObjectPropertyOperations.GetWorkflowState(env.ObjVer, false).Workflow.Value.GetLookupID();
                    List<int> allowedSignerGroups = new List<int>();
                    if (allowedSignerGroupsDict.ContainsKey(currentWorkflowID))
                    {
                        allowedSignerGroups = allowedSignerGroupsDict[currentWorkflowID];
                    }

                    Dictionary<int, Lookups> allSentSignerObjectsLookupsDict = new Dictionary<int, Lookups>();
                    bool needSignatureTypePassword = false;
                    bool needAccessCode = false;

                    // A workflow with no cached signer groups means the caches were not built for
                    // it, so the send stops with a message for the user.
                    if (!allSignerGroupPropertyIDs.ContainsKey(currentWorkflowID))
                    {
                        throw new InformationalException($"Signer Group properties for Workflow ID:{currentWorkflowID} are missing for document object {env.ObjVer.ID}."
                            + " Please verify DocuSign vault app configuration and document properties. The given key was not present in the dictionary.");
                    }
                    // The first pass over populated groups only decides whether an access code or
                    // a signature-type password is needed, before any signer is added.
                    foreach (int signerGroupID in allSignerGroupPropertyIDs[currentWorkflowID])
                    {
                        PropertyValue propLookup = objectVersionAndProperties.Properties.SearchForPropertyEx(signerGroupID, true);
                        if (propLookup != null && !propLookup.Value.IsNULL() && propLookup.Value.GetValueAsLookups().Count > 0)
                        {
                            if (signerGroupSignerAuthenticationProperties[currentWorkflowID][signerGroupID] == RecipientAuthentication.AccessCode)
                            {
                                needAccessCode = true;
                            }
                            if (signerGroupSignatureTypeProperties[currentWorkflowID][signerGroupID] == SignatureType.EUAdvancedOneTimePassword)
                            {
                                needSignatureTypePassword = true;
                            }
                        }
                    }
                    // The code is read from the object. A value outside 1000 to 99999999, or a
                    // failed read, is replaced by a random code from 1000 to 9998. Example: a
                    // stored 42 becomes a fresh four-digit code.
                    int? accessCode = null;
                    if (needAccessCode)
                    {
                        try
                        {
                            PropertyValue accessCodeProperty = objectVersionAndProperties.Vault.ObjectPropertyOperations.GetProperty(objectVersionAndProperties.ObjVer, Configuration.AdvancedPropConf.MF_PD_DocuSign_AccessCode.ID);
                            // Does not work with TextBox.
                            accessCode = (int)accessCodeProperty.TypedValue.Value;
                            if (!IsValidAccessCode(accessCode.Value))
                            {
                                accessCode = GenerateAccessCode();
                            }
                        }
                        catch (Exception)
                        {
                            accessCode = GenerateAccessCode();
                        }
                    }
                    // Set only when a populated group uses the EU Advanced one-time-password type.
                    // An empty or whitespace value on the object is replaced by a generated
                    // 16-character password.
                    string signatureTypePassword = null;
                    if (needSignatureTypePassword)
                    {
                        signatureTypePassword = Helper.GetValue(objectVersionAndProperties.Properties, Configuration.AdvancedPropConf.MF_PD_DocuSign_SignatureTypePassword, "");
                        if (string.IsNullOrWhiteSpace(signatureTypePassword))
                        {
                            signatureTypePassword = GenerateSignatureTypePassword();
                        }
                    }

                    // An envelope-specific signature type on the object overrides every group's
                    // configured type. The lookup's item ID is cast directly to SignatureType.
                    bool useEnvelopeSpecificSignatureType = false;
                    SignatureType signatureType = SignatureType.DocuSignDefault;
                    MFIdentifier envelopeSpecificSignatureTypeProperty = Configuration.MF_PD_EnvelopeSpecificSignatureType;
                    if (envelopeSpecificSignatureTypeProperty != null)
                    {
                        PropertyValue specificSignatureTypeProperty = objectVersionAndProperties.Properties.GetProperty(envelopeSpecificSignatureTypeProperty);
                        if (specificSignatureTypeProperty != null && specificSignatureTypeProperty.Value.GetValueAsLookup() != null)
                        {
                            signatureType = (SignatureType)specificSignatureTypeProperty.Value.GetValueAsLookup().Item;
                            useEnvelopeSpecificSignatureType = true;
                        }
                    }

                    // The second pass adds each populated group's signers with its authentication,
                    // signature type, name/email/phone properties, and the shared access code and
                    // password. The property definition's name becomes the signer role.
                    foreach (int signerGroupID in allSignerGroupPropertyIDs[currentWorkflowID])
                    {
                        string signerRole = env.Vault.PropertyDefOperations.GetPropertyDef(signerGroupID).Name;
                        var propLookup = objectVersionAndProperties.Properties.SearchForPropertyEx(signerGroupID, true);
                        if (propLookup != null && !propLookup.Value.IsNULL() && propLookup.Value.GetValueAsLookups().Count > 0)
                        {
                            var currentSignatureType = signerGroupSignatureTypeProperties[currentWorkflowID][signerGroupID];
                            if (useEnvelopeSpecificSignatureType)
                            {
                                currentSignatureType = signatureType;
                            }
                            // AddSigners also receives the group's index, the routing switch and
                            // the group ID.
                            mfSigners.AddSigners(env.Vault, propLookup, signerGroupSignerAuthenticationProperties[currentWorkflowID][signerGroupID], currentSignatureType, propertiesOfSigner[currentWorkflowID][signerGroupID], routingOrder, disableDocuSignRouting, accessCode, signatureTypePassword, signerRole, signerGroupID);

                            var lookups = new Lookups();

                            // Duplicate entries cause DocuSign error, so we need to filter them out
                            foreach (var lookup in propLookup.TypedValue.GetValueAsLookups())
                            {
                                // Keeps the first occurrence of each signer object. The
                                // deduplicated set is stored per group for the Waiting for Signers
                                // property written after sending.
                                if (lookups.GetLookupIndexByItem(lookup.Item) == -1)
                                {
                                    lookups.Add(-1, lookup);
                                }
                            }
                            allSentSignerObjectsLookupsDict.Add(signerGroupID, lookups);
                        }

                        routingOrder += 1;
                    }

                    // Files are sorted by title so the documents are sent in a stable order.
                    files.Sort((a, b) => a.Title.CompareTo(b.Title));
                    // The outgoing documents are disposed when this block ends, after the envelope
                    // has been sent and the properties and range updated.
                    using (MFDocuSignDocumentsOutgoing mfDocuments = new MFDocuSignDocumentsOutgoing(env.Vault, files, DirectoryPath, Configuration))
                    {
                        // When placeholder hiding is on and HidePlaceholders returns true, the
                        // changed files are written back to the version being checked in before
                        // the envelope is built.
                        if (Configuration.AdvancedConf.DocuSign_Hide_Placeholders && mfDocuments.HidePlaceholders())
                        {
                            var objectFiles = env.Vault.ObjectFileOperations.GetFilesForModificationInEventHandler(objectVersionAndProperties.ObjVer);
                            mfDocuments.UploadToMFiles(env.Vault, objectVersionAndProperties.ObjVer, objectFiles, Configuration);
                        }

                        List<DocuSign.eSign.Model.Document> documents = mfDocuments.ToDocuSignDocuments();
                        // Arguments are evaluated before Upload runs, so an unknown
                        // restricted-document name throws before anything is sent.
                        EnvelopeSummary mfEnvelopeResponse = MFDocuSign.Upload(
                                mfDocuments,
                                mfSigners,
                                GetDocuSignMessage(objectVersionAndProperties.Properties),
                                GetDocuSignBodyMessage(objectVersionAndProperties.Properties),
                                GetDocuSignRestrictedDocumentIDList(objectVersionAndProperties.Properties, documents),
                                allowedSignerGroups,
                                CheckIDVerificationRequirement(objectVersionAndProperties.Properties),
                                GetCCAddresses(objectVersionAndProperties.Properties),
                                GetCCRestrictedVisibility(objectVersionAndProperties.Properties));

                        // A null summary means no envelope was created. The object is returned to
                        // the workflow's Unsigned state and the check-in completes without
                        // envelope data.
                        if (mfEnvelopeResponse == null)
                        {
                            if (configurationWorkflow != null)
                            {
                                // Sets the workflow state property to a lookup of the Unsigned
                                // state, so the version being checked in leaves Sent for Signing.
                                PropertyValue backProperty = new PropertyValue(); // set back to Unsigned state
                                backProperty.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflowState;
                                backProperty.Value.SetValue(MFDataType.MFDatatypeLookup, new Lookup { Item = configurationWorkflow.MF_ST_DocuSign_Unsigned.ID });
                                env.Vault.ObjectPropertyOperations.SetProperty(env.ObjVer, backProperty);
                            }
                            return;
                        }

                        // Writes the envelope ID, status, time, access code, password and initial
                        // Waiting and Signed lookups to the version being checked in.
                        UpdatePropertiesAfterSend(env.Vault, objectVersionAndProperties, mfEnvelopeResponse, accessCode, signatureTypePassword, allSentSignerObjectsLookupsDict, trackSigningProcessPropertiesDict[currentWorkflowID]);

                        // Widens the stored range to include this object. The first send sets both
                        // ends to its ID; later sends move whichever end the ID lies outside.
                        // Example: a range of 100 to 900 and a new object 950 give 100 to 950.
                        if (Monitor.TryEnter(LockNvsChanges, Timeout.Infinite))
                        {
                            try
                            {
                                // A fresh MFObjectIDRange is created here and replaces the shared
                                // objectRange field used by the background searches.
                                objectRange = new MFObjectIDRange(env.Vault);
                                // When either end is -1, both ends are set to this object's ID.
                                if (objectRange.ObjectRange.DocuSign_Object_Min_Value == -1 || objectRange.ObjectRange.DocuSign_Object_Max_Value == -1)
                                {
                                    objectRange.ObjectRange.DocuSign_Object_Min_Value = objectVersionAndProperties.ObjVer.ID;
                                    objectRange.ObjectRange.DocuSign_Object_Max_Value = objectVersionAndProperties.ObjVer.ID;
                                    objectRange.NamedValues.Save(env.Vault, objectRange.ObjectRange);
                                }
                                else if (objectVersionAndProperties.ObjVer.ID > objectRange.ObjectRange.DocuSign_Object_Max_Value)
                                {
                                    objectRange.ObjectRange.DocuSign_Object_Max_Value = objectVersionAndProperties.ObjVer.ID;
                                    objectRange.NamedValues.Save(env.Vault, objectRange.ObjectRange);
                                }
                                else if (objectVersionAndProperties.ObjVer.ID < objectRange.ObjectRange.DocuSign_Object_Min_Value)
                                {
                                    objectRange.ObjectRange.DocuSign_Object_Min_Value = objectVersionAndProperties.ObjVer.ID;
                                    objectRange.NamedValues.Save(env.Vault, objectRange.ObjectRange);
                                }
                            }
                            finally
                            {
                                Monitor.Exit(LockNvsChanges);
                            }
                        }
                    }
                }
            }
            catch (InformationalException e)
            {
                throw;
            }
            catch (Exception e)
            {
                // DocuSign rejects unsupported providers with this text. It is replaced by the
                // same message that validation uses for unsupported signature types.
                if (e.Message.Contains("Invalid signature provider name"))
                {
                    throw new InvalidOperationException(UnsupportedSignatureTypeMessage, e);
                }

                // Other errors carry the vault name, GUID, message and stack trace into the
                // check-in failure.
                throw new InvalidOperationException("An unexpected error occurred in vault (" + env.Vault.Name + " " + env.Vault.GetGUID() + "). If the issue persists, contact your M-Files administrator.\n\n" + e.Message + "\n\n" + e.StackTrace, e);
            }
        }

        /// <summary>
        /// Writes one envelope's DocuSign result into its object. Outside a void, the object is
        /// checked out, its files and properties are updated, and it is checked in. During a void,
        /// the version held by the event handler is modified and left for the ongoing check-in.
        /// Signer tracking comes from allNewSignersSignedObjectsInfo and
        /// allNewAddedSignersSignedInfo, keyed by object ID, which this method only reads.
        /// </summary>
        public void UploadToMFiles(MFDocuSignDocumentsIncoming mfDocs, ObjectVersionAndProperties objectVersionAndProperties, Vault vault, bool isVoid = false)
        {
            ObjVer objVer = objectVersionAndProperties.ObjVer;

            // An object that is already checked out is recovered only if it is checked out to this
            // server session's account: that checkout is undone and processing continues.
            // Otherwise the upload is skipped and logged, so the next fetch can try again.
            if (!isVoid && vault.ObjectOperations.IsObjectCheckedOut(objectVersionAndProperties.ObjVer.ObjID, false))
            {
                var recovered = false;

                try
                {
                    if (objectVersionAndProperties.VersionData.CheckedOutToUserName == vault.SessionInfo.AccountName)
                    {
                        ObjVer latestObjVer = vault.ObjectOperations.GetLatestObjVer(objVer.ObjID, true, false);
                        vault.ObjectOperations.UndoCheckout(latestObjVer);
                        recovered = true;
                    }
                }
                catch (Exception ex)
                {
                    SysUtils.ReportErrorToEventLog(string.Format("{0} in the vault {1} {2} is checked out on the server side. The recovery process failed.\n\n", Helper.ObjVerToString(objectVersionAndProperties.ObjVer), vault.Name, vault.GetGUID()), ex.Message);
                }
                finally
                {
                    if (!recovered)
                    {
                        string debugInfo = "";
                        if (Helper.debug)
                        {
                            debugInfo = " to the user " + objectVersionAndProperties.VersionData.CheckedOutToUserName;
                        }
                        SysUtils.ReportErrorToEventLog(Helper.ObjVerToString(objectVersionAndProperties.ObjVer) + " couldn't be uploaded to the vault " + vault.Name + " " + vault.GetGUID() + " because the document is checked out" + debugInfo + ". The operation will be tried again later.");
                    }
                }
                if (!recovered)
                {
                    return;
                }
            }

            try
            {
                ObjectFiles objectFiles;
                // During a void the files are taken from the event handler's modifiable set, so no
                // separate checkout is needed.
                if (!isVoid)
                {
                    // Outside a void, the object is checked out under the server session, and
                    // every later change goes to that checked-out version.
                    ObjectVersion checkedOutObjectVersion = vault.ObjectOperations.CheckOut(objectVersionAndProperties.ObjVer.ObjID);
                    objVer = checkedOutObjectVersion.ObjVer;

                    objectFiles = vault.ObjectFileOperations.GetFiles(checkedOutObjectVersion.ObjVer);
                    mfDocs.UploadToMFiles(vault, checkedOutObjectVersion.ObjVer, objectFiles, Configuration);
                }
                else
                {
                    objVer = objectVersionAndProperties.ObjVer;
                    objectFiles = vault.ObjectFileOperations.GetFilesForModificationInEventHandler(objectVersionAndProperties.ObjVer);
                    mfDocs.UploadToMFiles(vault, objectVersionAndProperties.ObjVer, objectFiles, Configuration);
                }

                PropertyValues propertyValues = new PropertyValues();

                // Values are added at increasing positions starting from 1.
                int count = 1;
                int lastGroupSignerCount = 0;
                PropertyValue envelopeIDProperty = new PropertyValue();
                envelopeIDProperty.PropertyDef = Configuration.MF_PD_DocuSign_Envelope.ID;
                envelopeIDProperty.Value.Value = mfDocs.Envelope.EnvelopeId;
                propertyValues.Add(count++, envelopeIDProperty);

                PropertyValue statusChangedProperty = new PropertyValue();
                statusChangedProperty.PropertyDef = Configuration.MF_PD_DocuSign_LatestChange.ID;
                // DocuSign's time text is read as UTC when it has no offset, and stored as UTC.
                statusChangedProperty.Value.Value = DateTime.Parse(mfDocs.Envelope.StatusChangedDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                propertyValues.Add(count++, statusChangedProperty);

                PropertyValue statusProperty = new PropertyValue();
                statusProperty.PropertyDef = Configuration.MF_PD_DocuSign_Status.ID;
                statusProperty.Value.Value = mfDocs.Envelope.Status;
                propertyValues.Add(count++, statusProperty);

                // Holds the Declined property of the group processed last. It stays null when no
                // group has results.
                PropertyValue declined = null;

                // Both signer sources default to empty collections when the shared dictionaries
                // hold nothing for this object.
                var allSignedSignerObjectsDict = new Dictionary<int, List<SignedObjectInfo>>();
                if (allNewSignersSignedObjectsInfo.ContainsKey(objectVersionAndProperties.ObjVer.ID))
                {
                    allSignedSignerObjectsDict = allNewSignersSignedObjectsInfo[objectVersionAndProperties.ObjVer.ID];
                }
                var allAddedSignersSignedList = new List<SignedInfo>();
                if (allNewAddedSignersSignedInfo.ContainsKey(objectVersionAndProperties.ObjVer.ID))
                {
                    allAddedSignersSignedList = allNewAddedSignersSignedInfo[objectVersionAndProperties.ObjVer.ID];
                }

                // The workflow is read from the version captured by the search, before this
                // checkout. Only objects in a configured DocuSign workflow get signer tracking and
                // a workflow state change.
                int previousWorkflowID = objectVersionAndProperties.Vault.ObjectPropertyOperations.GetWorkflowState(objectVersionAndProperties.ObjVer, false).Workflow.Value.GetLookupID();
                var trackSigningProperties = new Dictionary<int, TrackingInfo>();

                if (allWorkflowIDs.Contains(previousWorkflowID))
                {
                    trackSigningProperties = trackSigningProcessPropertiesDict[previousWorkflowID];

                    // Update Signer Signing Status or Progress
                    if (allSignedSignerObjectsDict.Count != 0 || allAddedSignersSignedList.Count != 0)
                    {
                        // Signed Signer Info and Progress
                        if (!isVoid)
                        {
                            // List of signers and information from "Signed By Signers" and "Waiting for Signers" fields
                            var allSignerInfoList = new List<SignedInfo>();
                            // For each signer group with results, the candidates are the group's
                            // current Waiting lookups. A signer marked completed moves to Signed,
                            // a failed one goes to a fresh Declined list, and both leave Waiting.
                            // Every signer with a result is also added to the log list.
                            foreach (var signerObjectGroup in allSignedSignerObjectsDict)
                            {
                                // Retreive old signed and pending signer fields
                                var signedSigners = objectVersionAndProperties.Properties.SearchForPropertyEx(trackSigningProperties[signerObjectGroup.Key].SignedSignerPropertyID, true);
                                var pendingSigners = objectVersionAndProperties.Properties.SearchForPropertyEx(trackSigningProperties[signerObjectGroup.Key].PendingSignersPropertyID, true);
                                // Declined starts from an empty value for each group, so earlier
                                // declines are replaced, not extended, when this group has new
                                // ones.
                                declined = new PropertyValue { PropertyDef = trackSigningProperties[signerObjectGroup.Key].DeclinedSignerPropertyID };

                                // Checks if signer field properties do not exist
                                var signedSignersLookup = new Lookups();
                                var pendingSignersLookup = new Lookups();
                                var pendingSignersToCheck = new Lookups();
                                // If either tracked property is missing on the object, all three
                                // lookup sets stay empty, and the group contributes neither
                                // updates nor log entries.
                                if (signedSigners != null && pendingSigners != null)
                                {
                                    signedSignersLookup = signedSigners.TypedValue.GetValueAsLookups();
                                    pendingSignersLookup = pendingSigners.TypedValue.GetValueAsLookups();
                                    pendingSignersToCheck = pendingSigners.TypedValue.GetValueAsLookups();
                                }
                                var declinedSignersNewLookup = new Lookups();

                                

                                // Go over the group's Waiting lookups and check whether this fetch has a result for each
                                foreach (MFilesAPI.Lookup signerPendingLookup in pendingSignersToCheck)
                                {
                                    // Check whether the group's results hold this signer
                                    if (signerObjectGroup.Value.Any(m => m.ObjId == signerPendingLookup.Item))
                                    {
                                        // Update Signed Signers and Pending Signers properties
                                        SignedObjectInfo signedSigner = signerObjectGroup.Value.Find(m => m.ObjId == signerPendingLookup.Item);
                                        if (MFDocuSign.Completed(signedSigner.Status))
                                        {
                                            // A completed signer is added to Signed only if it is
                                            // not already there, then removed from Waiting.
                                            if (signedSignersLookup.GetLookupIndexByItem(signerPendingLookup.Item) == -1)
                                            {
                                                signedSignersLookup.Add(-1, signerPendingLookup);
                                            }
                                            pendingSignersLookup.Remove(pendingSignersLookup.GetLookupIndexByItem(signerPendingLookup.Item));
                                        }
                                        else if (MFDocuSign.Failed(signedSigner.Status))
                                        {
                                            // A failed signer is added once to the new Declined
                                            // list and removed from Waiting.
                                            if (declinedSignersNewLookup.GetLookupIndexByItem(signerPendingLookup.Item) == -1)
                                            {
                                                declinedSignersNewLookup.Add(-1, signerPendingLookup);
                                            }
                                            pendingSignersLookup.Remove(pendingSignersLookup.GetLookupIndexByItem(signerPendingLookup.Item));
                                        }

                                        // Add signer to all signers list
                                        allSignerInfoList.Add(new SignedInfo() { Name = signedSigner.Name, Email = signedSigner.Email, Timestamp = DateTime.Parse(signedSigner.Timestamp), Status = signedSigner.Status, Reason = signedSigner.Reason });
                                        
                                    }
                                }

                                // Update old fields with updated lookups
                                if (signedSigners != null && pendingSigners != null)
                                {
                                    // The edited Signed and Waiting lookups are written back only
                                    // when both properties exist on the object.
                                    signedSigners.TypedValue.SetValueToMultiSelectLookup(signedSignersLookup);
                                    pendingSigners.TypedValue.SetValueToMultiSelectLookup(pendingSignersLookup);
                                    propertyValues.Add(count++, signedSigners);
                                    propertyValues.Add(count++, pendingSigners);
                                }

                                // Update Declined by Signers property
                                if (declined != null && declinedSignersNewLookup.Count > 0)
                                {
                                    declined.TypedValue.SetValueToMultiSelectLookup(declinedSignersNewLookup);
                                    propertyValues.Add(count++, declined);
                                }

                                // Overwritten for each group, so after the loop it holds the
                                // lookup counts of the last group processed. It feeds the progress
                                // condition below.
                                lastGroupSignerCount = pendingSignersLookup.Count + declinedSignersNewLookup.Count + signedSignersLookup.Count;
                            }

                            // Log lines are keyed by UTC signing time, so added and regular
                            // signers merge in chronological order. SortedList.Add throws on an
                            // identical time, which aborts this upload through the outer catch.
                            // Each line reads name (email): time UTC status reason.
                            SortedList<DateTime, string> signingInfoDict = new SortedList<DateTime, string>();
                            // Adding new signer timestamping
                            foreach (var signedItem in allAddedSignersSignedList)
                            {
                                DateTime signTime = signedItem.Timestamp.ToUniversalTime();
                                signingInfoDict.Add(signTime, string.Format("{0} ({1}): {2} UTC {3} {4}\n", signedItem.Name, signedItem.Email, signTime, signedItem.Status, signedItem.Reason));
                            }

                            // New lines are appended after the text already stored in the
                            // timestamp property, so the log grows with each fetch that sees
                            // results.
                            StringBuilder signingInformation = new StringBuilder(Helper.GetValue(objectVersionAndProperties.Properties, Configuration.AdvancedPropConf.MF_PD_DocuSign_Signing_Timestamp_Details, ""));
                            // Adding regular signer timestamping
                            foreach (var signedItem in allSignerInfoList)
                            {
                                DateTime signTime = signedItem.Timestamp.ToUniversalTime();
                                signingInfoDict.Add(signTime, string.Format("{0} ({1}): {2} UTC {3} {4}\n", signedItem.Name, signedItem.Email, signTime, signedItem.Status, signedItem.Reason));
                            }

                            // Merges regular signer timestamping and new signer timestamping together in a chronological order
                            foreach (KeyValuePair<DateTime, string> kvp in signingInfoDict)
                            {
                                signingInformation.Append(kvp.Value);
                            }

                            // Signing Time Stamp Property
                            if (Helper.CheckPropertyValue(Configuration.AdvancedPropConf.MF_PD_DocuSign_Signing_Timestamp_Details)
                                && signingInformation.ToString() != "")
                            {
                                PropertyValue timestampProperty = new PropertyValue();
                                timestampProperty.PropertyDef = Configuration.AdvancedPropConf.MF_PD_DocuSign_Signing_Timestamp_Details.ID;
                                timestampProperty.Value.SetValue(MFDataType.MFDatatypeMultiLineText, signingInformation.ToString());
                                propertyValues.Add(count++, timestampProperty);
                            }

                            // Signing Progress Property
                            if (Helper.CheckPropertyValue(Configuration.MF_PD_DocuSign_Progress))
                            {
                                if (allAddedSignersSignedList.Count != 0 || lastGroupSignerCount <= mfDocs.Envelope.Recipients.Signers.Count)
                                {
                                    // Progress is rewritten when added signers have results, or
                                    // when the last group's counts do not exceed the envelope's
                                    // signer count, as for a group that holds all its signers.
                                    // The value is completed signers over all signers, such as 2/3.
                                    var progressProperty = new PropertyValue();
                                    progressProperty.PropertyDef = Configuration.MF_PD_DocuSign_Progress.ID;
                                    progressProperty.Value.Value = CountSigningProgress(mfDocs.Envelope);
                                    propertyValues.Add(count++, progressProperty);
                                }
                            }
                        }
                    }

                    // Update workflow and workflow state
                    ObjectVersionWorkflowState state = vault.ObjectPropertyOperations.GetWorkflowState(objVer, false);

                    // The configuration is found from the workflow of the checked-out version, and
                    // all the state IDs below come from it.
                    int currentWorkflowID = state.Workflow.Value.GetLookupID();
                    WorkflowConfiguration workflowConfig = Configuration.DocuSign_Workflow_Conf.Find(workFlowConf => workFlowConf.MF_WF_DocuSign.ID == currentWorkflowID);

                    int signedWorkflowState = workflowConfig.MF_ST_DocuSign_Signed.ID;
                    int unsignedWorkflowState = workflowConfig.MF_ST_DocuSign_Unsigned.ID;
                    int voidedWorkflowState = workflowConfig.MF_ST_DocuSign_Voided.ID;
                    // Declined and Deleted states are optional; when they are unset, those
                    // outcomes fall back to the Unsigned state.
                    int declinedWorkflowState = workflowConfig.MF_ST_DocuSign_Declined?.ID ?? unsignedWorkflowState;
                    int deletedWorkflowState = workflowConfig.MF_ST_DocuSign_Deleted?.ID ?? unsignedWorkflowState;

                    PropertyValue workflowStateChangeProperty = new PropertyValue();
                    Lookup lookup = new Lookup();

                    // The workflow state changes only when DocuSign reports a final status:
                    // completed goes to Signed, declined to Declined, deleted to Deleted, voided
                    // to Voided, and any other final status to Unsigned.
                    if (MFDocuSign.FinalState(mfDocs.Envelope.Status))
                    {
                        switch (mfDocs.Envelope.Status)
                        {
                            case MFDocuSign.StatusCompleted:
                                lookup.Item = signedWorkflowState;
                                break;
                            case MFDocuSign.StatusDeclined:
                                lookup.Item = declinedWorkflowState;
                                break;
                            case MFDocuSign.StatusDeleted:
                                lookup.Item = deletedWorkflowState;
                                break;
                            case MFDocuSign.StatusVoided:
                                lookup.Item = voidedWorkflowState;
                                break;
                            default:
                                lookup.Item = unsignedWorkflowState;
                                break;
                        }
                        workflowStateChangeProperty.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflowState;
                        workflowStateChangeProperty.Value.Value = lookup;
                        propertyValues.Add(count++, workflowStateChangeProperty);
                    }

                    // DocuSign's email blurb is copied into the response property when that
                    // property is configured and the blurb is present.
                    if (Helper.CheckPropertyValue(Configuration.AdvancedPropConf.MF_PD_DocuSign_Response))
                    {
                        if (mfDocs.Envelope.EmailBlurb != null)
                        {
                            PropertyValue responseProperty = new PropertyValue();
                            responseProperty.PropertyDef = Configuration.AdvancedPropConf.MF_PD_DocuSign_Response.ID;
                            responseProperty.Value.Value = mfDocs.Envelope.EmailBlurb;
                            propertyValues.Add(count++, responseProperty);
                        }
                    }
                }
                else
                {
                    // Objects outside configured workflows, such as quick-sent ones, get only the
                    // added-signer log and progress. That happens only when added signers have
                    // results, the object is not in a Sent for Signing state, and this is not a
                    // void.
                    PropertyValue state = objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflowState);
                    int currentStateID = -1;
                    if (state != null && !state.Value.IsNULL()) currentStateID = state.Value.GetLookupID();
                    if (!allSentForSigningStateIDs.Contains(currentStateID))
                    {
                        if (allAddedSignersSignedList.Count != 0 && !isVoid)
                        {
                            StringBuilder signingInformation = new StringBuilder(Helper.GetValue(objectVersionAndProperties.Properties, Configuration.AdvancedPropConf.MF_PD_DocuSign_Signing_Timestamp_Details, ""));
                            SortedList<DateTime, string> signingInfoDict = new SortedList<DateTime, string>();
                            foreach (var signedItem in allAddedSignersSignedList)
                            {
                                DateTime signTime = signedItem.Timestamp.ToUniversalTime();
                                signingInfoDict.Add(signTime, string.Format("{0} ({1}): {2} UTC {3} {4}\n", signedItem.Name, signedItem.Email, signTime, signedItem.Status, signedItem.Reason));
                            }
                            foreach (KeyValuePair<DateTime, string> kvp in signingInfoDict)
                            {
                                signingInformation.Append(kvp.Value);
                            }
                            if (Helper.CheckPropertyValue(Configuration.AdvancedPropConf.MF_PD_DocuSign_Signing_Timestamp_Details)
                                && signingInformation.ToString() != "")
                            {
                                PropertyValue timestampProperty = new PropertyValue();
                                timestampProperty.PropertyDef = Configuration.AdvancedPropConf.MF_PD_DocuSign_Signing_Timestamp_Details.ID;
                                timestampProperty.Value.SetValue(MFDataType.MFDatatypeMultiLineText, signingInformation.ToString());
                                propertyValues.Add(count++, timestampProperty);
                            }

                            // PropertyDef for signing progress
                            if (Helper.CheckPropertyValue(Configuration.MF_PD_DocuSign_Progress))
                            {
                                var progressProperty = new PropertyValue();
                                progressProperty.PropertyDef = Configuration.MF_PD_DocuSign_Progress.ID;
                                progressProperty.Value.Value = CountSigningProgress(mfDocs.Envelope);
                                propertyValues.Add(count++, progressProperty);
                            }
                        }
                    }

                }

                // A single call writes every collected value, so the state change and the envelope
                // data land in the same version.
                vault.ObjectPropertyOperations.SetProperties(objVer, propertyValues);
                // Check-in happens only outside a void; during a void, the event handler's own
                // check-in finishes the version.
                if (!isVoid)
                {
                    vault.ObjectOperations.CheckIn(objVer);
                }
            }
            catch (Exception e)
            {

                // On failure, the checkout made here is undone, leaving the object as it was, and
                // the error is rethrown with the object's title, ID and vault.
                if (!isVoid && vault.ObjectOperations.IsObjectCheckedOut(objectVersionAndProperties.ObjVer.ObjID, false))
                {
                    vault.ObjectOperations.UndoCheckout(objVer);
                }
                throw new InvalidOperationException("An error occurred during file upload for document +'" + objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle).TypedValue.DisplayValue + "'" + String.Format(" (ID {0} on vault {1} {2}):\n\n", objectVersionAndProperties.ObjVer.ID, vault.Name, vault.GetGUID()), e);
            }
        }

        /// <summary>
        /// Writes quick-send envelope data to an object that is not in a configured DocuSign
        /// workflow: the envelope ID when non-empty, the status when not null, the latest change
        /// (parsed as UTC) when non-empty, and the sender when configured and non-empty. Objects in
        /// configured workflows are left untouched. Used after a quick send with the status created
        /// and by the fetch with the status removed.
        /// </summary>
        public void UpdateState(Vault vault, ObjectVersionAndProperties objectVersionAndProperties, string envelopeId, string state, string timeStamp, string name)
        {
            ObjVer objVer = objectVersionAndProperties.ObjVer;

            // Same recovery as UploadToMFiles: only a checkout held by this server's account is
            // undone. Otherwise the method returns without writing, logging only if the recovery
            // attempt itself threw.
            if (vault.ObjectOperations.IsObjectCheckedOut(objectVersionAndProperties.ObjVer.ObjID, false))
            {
                var recovered = false;

                try
                {
                    if (objectVersionAndProperties.VersionData.CheckedOutToUserName == vault.SessionInfo.AccountName)
                    {
                        ObjVer latestObjVer = vault.ObjectOperations.GetLatestObjVer(objVer.ObjID, true, false);
                        vault.ObjectOperations.UndoCheckout(latestObjVer);
                        recovered = true;
                    }
                }
                catch (Exception ex)
                {
                    SysUtils.ReportErrorToEventLog(String.Format("Document (ID {0} on vault {1}) is currently checked-out to server, recovering process failed.", objectVersionAndProperties.ObjVer.ID, vault.GetGUID()), ex.Message);
                }
                if (!recovered)
                {
                    return;
                }
            }
            try
            {
                // The workflow is read from the stored version before any checkout. Objects in
                // configured DocuSign workflows are handled by UploadToMFiles instead.
                int currentWorkflowID = objectVersionAndProperties.Vault.ObjectPropertyOperations.GetWorkflowState(objectVersionAndProperties.ObjVer, false).Workflow.Value.GetLookupID();
                if (!allWorkflowIDs.Contains(currentWorkflowID))
                {

                    ObjectVersion checkedOutObjectVersion = vault.ObjectOperations.CheckOut(objectVersionAndProperties.ObjVer.ObjID);
                    objVer = checkedOutObjectVersion.ObjVer;

                    PropertyValues propertyValues = new PropertyValues();

                    int count = 1;

                    if (envelopeId != null && envelopeId != "")
                    {
                        PropertyValue envelopeIDProperty = new PropertyValue();
                        envelopeIDProperty.PropertyDef = Configuration.MF_PD_DocuSign_Envelope.ID;
                        envelopeIDProperty.Value.Value = envelopeId;
                        propertyValues.Add(count++, envelopeIDProperty);
                    }

                    // A null state skips the status, while an empty string is written as an empty
                    // status.
                    if (state != null)
                    {
                        PropertyValue statusProperty = new PropertyValue();
                        statusProperty.PropertyDef = Configuration.MF_PD_DocuSign_Status.ID;
                        statusProperty.Value.Value = state;
                        propertyValues.Add(count++, statusProperty);
                    }

                    if (timeStamp != null && timeStamp != "")
                    {
                        PropertyValue statusChangedProperty = new PropertyValue();
                        statusChangedProperty.PropertyDef = Configuration.MF_PD_DocuSign_LatestChange.ID;
                        statusChangedProperty.Value.Value = DateTime.Parse(timeStamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        propertyValues.Add(count++, statusChangedProperty);
                    }

                    if (Helper.CheckPropertyValue(Configuration.MF_PD_DocuSign_Sender)
                        && !string.IsNullOrEmpty(name))
                    {
                        PropertyValue senderProperty = new PropertyValue();
                        senderProperty.PropertyDef = Configuration.MF_PD_DocuSign_Sender.ID;
                        senderProperty.Value.Value = name;
                        propertyValues.Add(count++, senderProperty);
                    }

                    vault.ObjectPropertyOperations.SetProperties(objVer, propertyValues);
                    vault.ObjectOperations.CheckIn(objVer);
                }
            }
            catch (Exception e)
            {
                // A failure undoes the checkout taken here and rethrows with the full exception
                // text in the message.
                if (vault.ObjectOperations.IsObjectCheckedOut(objectVersionAndProperties.ObjVer.ObjID, false))
                {
                    vault.ObjectOperations.UndoCheckout(objVer);
                }
                throw new InvalidOperationException(String.Format("Problem during DocuSign metadata update: {0}", e), e);
            }
        }

        /// <summary>
        /// Finds objects with open envelopes and keys them by envelope ID; on duplicates the first
        /// object wins. An object counts when it is in a configured workflow's Sent for Signing
        /// state, or when it is outside configured workflows, its status is missing or not
        /// completed, and its state is no Sent for Signing state. A truncated search either
        /// triggers a segmented search or uses the truncated results without allowing the range to
        /// be narrowed.
        /// </summary>
        private Dictionary<string, ObjectVersionAndProperties> ObjectsSentForSigning(ref bool isNVSUpdateNeeded)
        {
            Dictionary<string, ObjectVersionAndProperties> envObjDict = new Dictionary<string, ObjectVersionAndProperties>();
            SearchConditions searchConditions = new SearchConditions();
            // Any object with a non-empty envelope ID that is not deleted qualifies. The result
            // limit is one million and the timeout is 120 seconds.
            searchConditions.Add(-1, SearchConditionsUtility.TextPropertyNotEqual(Configuration.MF_PD_DocuSign_Envelope.ID, ""));
            searchConditions.Add(-1, SearchConditionsUtility.NotDeleted);
            ObjectSearchResults results = PermanentVault.ObjectSearchOperations.SearchForObjectsByConditionsEx(searchConditions, MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, 1000000, 120);

            // MoreResults being false means the result set is complete.
            if (!results.MoreResults)
            {
                ObjVers objVers = results.GetAsObjectVersions().GetAsObjVers();
                foreach (ObjectVersionAndProperties objectVersionAndProperties in PermanentVault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(objVers, true, false, false, true))
                {
                    // The workflow is read for each object with a separate vault call.
                    int workflowID = PermanentVault.ObjectPropertyOperations.GetWorkflowState(objectVersionAndProperties.ObjVer, false).Workflow.Value.GetLookupID();
                    if (allWorkflowIDs.Contains(workflowID))
                    {
                        int stateID = objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflowState).Value.GetLookupID();
                        if (allSentForSigningStateIDs.Contains(stateID))
                        {
                            string docuSignEnvelopeId = objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText();

                            // The first object found for an envelope ID is kept.
                            if (!envObjDict.ContainsKey(docuSignEnvelopeId))
                            {
                                envObjDict.Add(docuSignEnvelopeId, objectVersionAndProperties);
                            }

                            continue;
                        }

                    }
                    else
                    {
                        // Objects outside configured workflows are quick-sent ones; a status in
                        // the completed set means there is nothing left to fetch for them.
                        PropertyValue status = objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Status.ID);
                        if (status == null || status.Value.IsNULL() || !MFDocuSign.CompletedStates().Contains(status.Value.GetValueAsUnlocalizedText()))
                        {
                            int stateID = -1;
                            PropertyValue state = objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflowState);
                            if (state != null && !state.Value.IsNULL()) stateID = state.Value.GetLookupID();
                            if (!allSentForSigningStateIDs.Contains(stateID))
                            {
                                string docuSignEnvelopeId = objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText();

                                if (!envObjDict.ContainsKey(docuSignEnvelopeId))
                                {
                                    envObjDict.Add(docuSignEnvelopeId, objectVersionAndProperties);
                                }

                                continue;
                            }
                        }
                    }
                }
                // A complete search lets the caller narrow the stored range.
                isNVSUpdateNeeded = true;

            }
            else
            {
                // A stored time that does not parse is replaced by now, but storedTime stays
                // DateTime.MinValue. The interval therefore exceeds 24 hours, and the segmented
                // search runs this time.
                if (!DateTime.TryParse(objectRange.ObjectRange.DocuSign_Object_Search_Time, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime storedTime))
                {
                    objectRange.ObjectRange.DocuSign_Object_Search_Time = DateTime.Now.ToString("G", CultureInfo.InvariantCulture);
                    objectRange.NamedValues.Save(PermanentVault, objectRange.ObjectRange);
                }

                TimeSpan interval = DateTime.Now - storedTime;
                // Example: a last segmented search 30 hours ago runs a new one; one 3 hours ago
                // means the truncated results are used instead.
                if (interval.TotalHours >= 24)
                {
                    SegmentBasedSearch(ref envObjDict, ref isNVSUpdateNeeded);
                }
                else
                {
                    // This is faster than Search Conditions Range method
                    ObjVers objVers = results.GetAsObjectVersions().GetAsObjVers();
                    foreach (ObjectVersionAndProperties objectVersionAndProperties in PermanentVault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(objVers, true, false, false, true))
                    {
                        int workflowID = PermanentVault.ObjectPropertyOperations.GetWorkflowState(objectVersionAndProperties.ObjVer, false).Workflow.Value.GetLookupID();
                        if (allWorkflowIDs.Contains(workflowID))
                        {
                            int stateID = objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflowState).Value.GetLookupID();
                            if (allSentForSigningStateIDs.Contains(stateID))
                            {
                                if (!envObjDict.ContainsKey(objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()))
                                {
                                    envObjDict.Add(objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText(), objectVersionAndProperties);
                                }
                            }
                        }
                        else
                        {
                            PropertyValue status = objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Status.ID);
                            if (status == null || status.Value.IsNULL() || !MFDocuSign.CompletedStates().Contains(status.Value.GetValueAsUnlocalizedText()))
                            {
                                int stateID = -1;
                                PropertyValue state = objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflowState);
                                if (state != null && !state.Value.IsNULL()) stateID = state.Value.GetLookupID();
                                if (!allSentForSigningStateIDs.Contains(stateID))
                                {
                                    if (!envObjDict.ContainsKey(objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()))
                                    {
                                        envObjDict.Add(objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText(), objectVersionAndProperties);
                                    }
                                }
                            }
                        }
                    }
                    // Truncated results must not narrow the range, since objects beyond the
                    // cut-off would then fall outside it.
                    isNVSUpdateNeeded = false;
                }
            }

            return envObjDict;
        }

        /// <summary>
        /// Searches each object type in ID segments of DocuSign_Object_Search_Range, from the
        /// segment containing the stored minimum up to the stored maximum, adding matches by
        /// envelope ID; later objects replace earlier ones. Any truncated segment marks the search
        /// incomplete. The search time is always saved at the end, so the next segmented search
        /// waits 24 hours either way. The range must be positive, because it is used as a divisor.
        /// </summary>
        private void SegmentBasedSearch(ref Dictionary<string, ObjectVersionAndProperties> envelopeObjectDictionary, ref bool isNVSUpdateNeeded)
        {
            bool isCompleteSearch = true;

            foreach (ObjType objectType in PermanentVault.ObjectTypeOperations.GetObjectTypes())
            {
                // Searches this object type's objects with an envelope ID, one ID segment at a time
                int segmentSize = objectRange.ObjectRange.DocuSign_Object_Search_Range;
                // Example: with a minimum of 2500, a range of 1000 and a maximum of 5200, segments
                // 2, 3, 4 and 5 are searched. The loop stops when segmentIndex times segmentSize exceeds
                // 5200.
                int segmentIndex = objectRange.ObjectRange.DocuSign_Object_Min_Value / segmentSize;
                do
                {
                    SearchConditions searchConditions = new SearchConditions();
                    searchConditions.Add(-1, SearchConditionsUtility.TextPropertyNotEqual(Configuration.MF_PD_DocuSign_Envelope.ID, ""));
                    searchConditions.Add(-1, SearchConditionsUtility.NotDeleted);
                    searchConditions.Add(-1, SearchConditionsUtility.ObjectTypeID(objectType.ID));
                    searchConditions.Add(-1, SearchConditionsUtility.ObjectIDSegment(segmentIndex, segmentSize));
                    ObjectSearchResults results = PermanentVault.ObjectSearchOperations.SearchForObjectsByConditionsEx(searchConditions, MFSearchFlags.MFSearchFlagLookInAllVersions | MFSearchFlags.MFSearchFlagReturnLatestVisibleVersion | MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, segmentSize, 120);
                    // An empty segment triggers a one-result probe for any matching object at or
                    // above the segment's start. If none exists, the rest of this object type is
                    // skipped.
                    if (results.Count == 0)
                    {
                        // Stop search if next sets don't have document objects created anymore
                        SearchConditions primaryCondition = new SearchConditions();
                        primaryCondition.Add(-1, SearchConditionsUtility.TextPropertyNotEqual(Configuration.MF_PD_DocuSign_Envelope.ID, ""));
                        primaryCondition.Add(-1, SearchConditionsUtility.NotDeleted);
                        primaryCondition.Add(-1, SearchConditionsUtility.ObjectTypeID(objectType.ID));
                        primaryCondition.Add(-1, SearchConditionsUtility.MinObjectID(segmentIndex * segmentSize));
                        ObjectSearchResults primaryResults = PermanentVault.ObjectSearchOperations.SearchForObjectsByConditionsEx(primaryCondition, MFSearchFlags.MFSearchFlagLookInAllVersions | MFSearchFlags.MFSearchFlagReturnLatestVisibleVersion | MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, 1, 120);
                        if (primaryResults.Count == 0)
                        {
                            break;
                        }
                    }
                    // A segment that hits its result limit leaves objects unread, so the stored
                    // range must not be narrowed afterwards.
                    if (results.MoreResults)
                    {
                        isCompleteSearch = false;
                    }
                    ObjVers objVers = results.GetAsObjectVersions().GetAsObjVers();
                    foreach (ObjectVersionAndProperties objectVersionAndProperties in PermanentVault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(objVers, true, false, false, true))
                    {
                        int workflowID = PermanentVault.ObjectPropertyOperations.GetWorkflowState(objectVersionAndProperties.ObjVer, false).Workflow.Value.GetLookupID();
                        if (allWorkflowIDs.Contains(workflowID))
                        {
                            int stateID = objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflowState).Value.GetLookupID();
                            if (allSentForSigningStateIDs.Contains(stateID))
                            {
                                if (envelopeObjectDictionary.ContainsKey(objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()))
                                {
                                    envelopeObjectDictionary[objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()] = objectVersionAndProperties;
                                }
                                else
                                {
                                    envelopeObjectDictionary.Add(objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText(), objectVersionAndProperties);
                                }
                            }
                        }
                        else
                        {
                            PropertyValue status = objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Status.ID);
                            if (status == null || status.Value.IsNULL() || !MFDocuSign.CompletedStates().Contains(status.Value.GetValueAsUnlocalizedText()))
                            {
                                if (envelopeObjectDictionary.ContainsKey(objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()))
                                {
                                    envelopeObjectDictionary[objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText()] = objectVersionAndProperties;
                                }
                                else
                                {
                                    envelopeObjectDictionary.Add(objectVersionAndProperties.Properties.GetProperty(Configuration.MF_PD_DocuSign_Envelope.ID).GetValueAsUnlocalizedText(), objectVersionAndProperties);
                                }
                            }
                        }
                    }
                    segmentIndex++;
                }
                while (segmentIndex * segmentSize <= objectRange.ObjectRange.DocuSign_Object_Max_Value);
            }

            // Incomplete results clear isNVSUpdateNeeded and log an error.
            if (!isCompleteSearch)
            {
                isNVSUpdateNeeded = false;
                SysUtils.ReportToEventLog("An unexpected error occurred during object search in " + PermanentVault.Name + " " + PermanentVault.GetGUID() + ". If the issue persists, contact your M-Files administrator.\n", System.Diagnostics.EventLogEntryType.Error);
            }
            objectRange.ObjectRange.DocuSign_Object_Search_Time = DateTime.Now.ToString("G", CultureInfo.InvariantCulture);
            objectRange.NamedValues.Save(PermanentVault, objectRange.ObjectRange);
        }

        /// <summary>
        /// Subject for the envelope: the configured message property, with the configured default
        /// message passed as the fallback.
        /// </summary>
        private string GetDocuSignMessage(PropertyValues values)
        {
            return Helper.GetValue(values, Configuration.AdvancedPropConf.MF_PD_DocuSign_Message, Configuration.AdvancedConf.DocuSign_Message_Default);
        }
        /// <summary>
        /// Body text from its configured property, with an empty string as the fallback.
        /// </summary>
        private string GetDocuSignBodyMessage(PropertyValues values)
        {
            return Helper.GetValue(values, Configuration.AdvancedPropConf.MF_PD_DocuSign_Body_Message, "");
        }

        /// <summary>
        /// Turns the comma-separated names in the restricted-documents property into DocuSign
        /// document IDs. Names are trimmed, blanks are skipped, and each name must equal a built
        /// document's Name exactly. Example: "a.pdf, ,b.pdf" yields the IDs of a.pdf and b.pdf. A
        /// name with no match throws, which stops the send, and an empty property yields an empty
        /// list.
        /// </summary>
        private List<string> GetDocuSignRestrictedDocumentIDList(PropertyValues values, List<DocuSign.eSign.Model.Document> allDocList)
        {
            string value = Helper.GetValue(values, Configuration.AdvancedPropConf.MF_PD_DocuSign_Restricted_Document_Names, "");
            List<string> list = new List<string>();
            if (value != "")
            {
                foreach (string docName in value
                                                .Split(',')
                                                .Select(p => p.Trim())
                                                .Where(p => !string.IsNullOrEmpty(p)))
                {
                    DocuSign.eSign.Model.Document document = allDocList.Find(i => i.Name == docName);
                    if (document != null)
                    {
                        list.Add(document.DocumentId);
                    }
                    else
                    {
                        throw new InformationalException("We can't send the document for signing because the document \"" + docName + "\" specified as a property value doesn't exist.");
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the configured default unless the object's ID-verification property parses as a
        /// boolean, in which case that value wins. A missing property or an unset setting keeps the
        /// default.
        /// </summary>
        private bool CheckIDVerificationRequirement(PropertyValues values)
        {
            bool value = Configuration.AdvancedConf.DocuSign_Default_ID_Verification_For_Signing;
            MFIdentifier idVerificationProperty = Configuration.AdvancedPropConf.MF_PD_DocuSign_ID_Verification_For_Signing;
            if (idVerificationProperty != null)
            {
                string realValue = values.GetProperty(idVerificationProperty.ID)?.TypedValue?.Value?.ToString();
                if (bool.TryParse(realValue, out bool docuSignIDVerification))
                {
                    value = docuSignIDVerification;
                }
            }

            return value;
        }

        /// <summary>
        /// Returns the CC property text exactly as stored, or an empty string when the property is
        /// not configured, absent or blank.
        /// </summary>
        private string GetCCAddresses(PropertyValues values)
        {
            string allCC = "";
            if (Helper.CheckPropertyValue(Configuration.AdvancedPropConf.MF_PD_DocuSign_CC))
            {
                var prop = values.GetProperty(Configuration.AdvancedPropConf.MF_PD_DocuSign_CC.ID);
                if (prop != null && !prop.TypedValue.IsNULL() && !String.IsNullOrWhiteSpace(prop.TypedValue.Value.ToString()))
                {
                    allCC = prop.TypedValue.Value.ToString();
                }
            }
            return allCC;
        }

        /// <summary>
        /// False unless the property is configured and set on the object. Convert.ToBoolean then
        /// decides, so a value it cannot convert throws into the send's catch.
        /// </summary>
        private bool GetCCRestrictedVisibility(PropertyValues values)
        {
            bool visibility = false;
            if (Helper.CheckPropertyValue(Configuration.AdvancedPropConf.MF_PD_DocuSign_CC_Can_See_Restricted_Documents))
            {
                var prop = values.GetProperty(Configuration.AdvancedPropConf.MF_PD_DocuSign_CC_Can_See_Restricted_Documents.ID);
                if (prop != null && !prop.Value.IsNULL())
                {
                    visibility = Convert.ToBoolean(prop.TypedValue.Value);
                }
            }
            return visibility;
        }


        /// <summary>
        /// Writes the result of a workflow send to the version being checked in: envelope ID,
        /// status time as UTC, status, and the access code and password when used. For each tracked
        /// group that sent signers, it writes the deduplicated Waiting list and an empty Signed
        /// list. Errors are logged and thrown, so the check-in fails when the envelope data could
        /// not be stored.
        /// </summary>
        private void UpdatePropertiesAfterSend(Vault vault, ObjectVersionAndProperties objVersionAndProperties, EnvelopeSummary envelopeSummary, int? accessCode, string signatureTypePassword, Dictionary<int, Lookups> allSentSignerObjectsLookupsDict, Dictionary<int, TrackingInfo> trackSigningProperties)
        {
            try
            {
                PropertyValues propertyValues = new PropertyValues();

                int count = 1;

                PropertyValue envelopeIDProperty = new PropertyValue();
                envelopeIDProperty.PropertyDef = Configuration.MF_PD_DocuSign_Envelope.ID;
                envelopeIDProperty.Value.Value = envelopeSummary.EnvelopeId;
                propertyValues.Add(count++, envelopeIDProperty);

                PropertyValue statusChangedProperty = new PropertyValue();
                statusChangedProperty.PropertyDef = Configuration.MF_PD_DocuSign_LatestChange.ID;
                statusChangedProperty.Value.Value = DateTime.Parse(envelopeSummary.StatusDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                propertyValues.Add(count++, statusChangedProperty);

                PropertyValue statusProperty = new PropertyValue();
                statusProperty.PropertyDef = Configuration.MF_PD_DocuSign_Status.ID;
                statusProperty.Value.Value = envelopeSummary.Status;
                propertyValues.Add(count++, statusProperty);

                // The access code and password are written only when this send produced them, so
                // objects whose groups need neither keep their existing values.
                if (accessCode.HasValue)
                {
                    PropertyValue accessCodeProperty = new PropertyValue();
                    accessCodeProperty.PropertyDef = Configuration.AdvancedPropConf.MF_PD_DocuSign_AccessCode.ID;
                    accessCodeProperty.Value.Value = accessCode;
                    propertyValues.Add(count++, accessCodeProperty);
                }
                if (!string.IsNullOrEmpty(signatureTypePassword))
                {
                    PropertyValue signatureTypePasswordProperty = new PropertyValue();
                    signatureTypePasswordProperty.PropertyDef = Configuration.AdvancedPropConf.MF_PD_DocuSign_SignatureTypePassword.ID;
                    signatureTypePasswordProperty.Value.Value = signatureTypePassword;
                    propertyValues.Add(count++, signatureTypePasswordProperty);
                }

                foreach (var prop in trackSigningProperties)
                {
                    // Groups whose tracking property is -1, or that sent no signers, are skipped.
                    if (prop.Value.PendingSignersPropertyID != -1 && allSentSignerObjectsLookupsDict.ContainsKey(prop.Key))
                    {
                        PropertyValue pending = new PropertyValue();
                        pending.PropertyDef = prop.Value.PendingSignersPropertyID;
                        pending.Value.SetValueToMultiSelectLookup(allSentSignerObjectsLookupsDict[prop.Key]);
                        propertyValues.Add(count++, pending);
                    }

                    if (prop.Value.SignedSignerPropertyID != -1 && allSentSignerObjectsLookupsDict.ContainsKey(prop.Key))
                    {
                        PropertyValue signed = new PropertyValue();
                        signed.PropertyDef = prop.Value.SignedSignerPropertyID;
                        // Signed is reset to empty, so a fresh envelope starts with no signed
                        // signers.
                        signed.Value.SetValueToMultiSelectLookup(null);
                        propertyValues.Add(count++, signed);
                    }
                }

                vault.ObjectPropertyOperations.SetProperties(objVersionAndProperties.ObjVer, propertyValues);
            }
            catch (Exception e)
            {
                SysUtils.ReportErrorToEventLog(String.Format("The envelope \"{0}\" couldn't be checked-in properly to M-Files after it was sent for signing in vault {1} {2}", envelopeSummary.EnvelopeId, vault.Name, vault.GetGUID()), e);
                throw;
            }
        }
        /// <summary>
        /// Rebuilds every per-workflow cache from the current configuration: workflow and Sent for
        /// Signing IDs, ordered signer groups, tracking properties, restricted-document groups,
        /// signer name/email/phone properties, authentication and signature type. Everything is
        /// cleared first, so a call replaces all cached data. It relies on a validated
        /// configuration, because a signer group repeated within one workflow would make the
        /// Dictionary.Add calls throw.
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
            // The first configured workflow is logged as the main one and the rest as additional
            // ones; only the log text differs.
            bool isMain = true;
            foreach (WorkflowConfiguration workflowConfig in Configuration.DocuSign_Workflow_Conf)
            {
                int workflowID = workflowConfig.MF_WF_DocuSign.ID;
                allWorkflowIDs.Add(workflowID);
                allSentForSigningStateIDs.Add(workflowConfig.MF_ST_DocuSign_SentForSigning.ID);

                foreach (WorkflowConfiguration.SignerGroup signerGroup in workflowConfig.signerGroupsList)
                {
                    // Each group adds to every cache under the same workflow and group IDs, which
                    // keeps the caches aligned for BeforeCheckInChanges.
                    int signerGroupID = signerGroup.signerGroupAlias.ID;
                    if (allSignerGroupPropertyIDs.ContainsKey(workflowID))
                    {
                        allSignerGroupPropertyIDs[workflowID].Add(signerGroupID);
                    }
                    else
                    {
                        var list = new List<int>();
                        list.Add(signerGroupID);
                        allSignerGroupPropertyIDs.Add(workflowID, list);
                    }


                    var trackingInfo = new TrackingInfo()
                    {
                        PendingSignersPropertyID = signerGroup.pendingSignersAlias?.ID ?? -1,
                        SignedSignerPropertyID = signerGroup.signedSignersAlias?.ID ?? -1,
                        DeclinedSignerPropertyID = signerGroup.declinedSignersAlias?.ID ?? -1
                    };

                    if (trackSigningProcessPropertiesDict.ContainsKey(workflowID))
                    {
                        trackSigningProcessPropertiesDict[workflowID].Add(signerGroupID, trackingInfo);
                    }
                    else
                    {
                        trackSigningProcessPropertiesDict.Add(workflowID, new Dictionary<int, TrackingInfo>() { { signerGroupID, trackingInfo } });
                    }

                    // Groups allowed to see restricted documents are collected per workflow and
                    // passed to the upload as the allowed groups.
                    if (signerGroup.propertyList.showRestrictedDocuments)
                    {
                        if (allowedSignerGroupsDict.ContainsKey(workflowID))
                        {
                            allowedSignerGroupsDict[workflowID].Add(signerGroupID);
                        }
                        else
                        {
                            var list = new List<int>();
                            list.Add(signerGroupID);
                            allowedSignerGroupsDict.Add(workflowID, list);
                        }
                    }

                    // Unset aliases are stored as -1.
                    var signerPropIds = new SignerPropId()
                    {
                        Name = signerGroup.nameAlias?.ID ?? -1,
                        Email = signerGroup.emailAlias?.ID ?? -1,
                        Phone = signerGroup.phoneAlias?.ID ?? -1
                    };

                    if (propertiesOfSigner.ContainsKey(workflowID))
                    {
                        propertiesOfSigner[workflowID].Add(signerGroupID, signerPropIds);
                    }
                    else
                    {
                        propertiesOfSigner.Add(workflowID, new Dictionary<int, SignerPropId>() { { signerGroupID, signerPropIds } });
                    }

                    // Authentication and signature type keep the first value seen for a group,
                    // unlike the other caches, which use plain Add.
                    RecipientAuthentication authentication = (RecipientAuthentication)signerGroup.propertyList.recipientAuthenticationType;
                    if (signerGroupSignerAuthenticationProperties.ContainsKey(workflowConfig.MF_WF_DocuSign.ID))
                    {
                        if (!signerGroupSignerAuthenticationProperties[workflowConfig.MF_WF_DocuSign.ID].ContainsKey(signerGroup.signerGroupAlias.ID))
                        {
                            signerGroupSignerAuthenticationProperties[workflowConfig.MF_WF_DocuSign.ID].Add(signerGroup.signerGroupAlias.ID, authentication);
                        }
                    }
                    else
                    {
                        Dictionary<int, RecipientAuthentication> signerGroupAuthentication = new Dictionary<int, RecipientAuthentication>();
                        signerGroupAuthentication.Add(signerGroup.signerGroupAlias.ID, authentication);
                        signerGroupSignerAuthenticationProperties.Add(workflowConfig.MF_WF_DocuSign.ID, signerGroupAuthentication);
                    }

                    SignatureType type = (SignatureType)signerGroup.propertyList.signatureType;
                    if (signerGroupSignatureTypeProperties.ContainsKey(workflowConfig.MF_WF_DocuSign.ID))
                    {
                        if (!signerGroupSignatureTypeProperties[workflowConfig.MF_WF_DocuSign.ID].ContainsKey(signerGroup.signerGroupAlias.ID))
                        {
                            signerGroupSignatureTypeProperties[workflowConfig.MF_WF_DocuSign.ID].Add(signerGroup.signerGroupAlias.ID, type);
                        }
                    }
                    else
                    {
                        Dictionary<int, SignatureType> signerGroupType = new Dictionary<int, SignatureType>();
                        signerGroupType.Add(signerGroup.signerGroupAlias.ID, type);
                        signerGroupSignatureTypeProperties.Add(workflowConfig.MF_WF_DocuSign.ID, signerGroupType);
                    }
                }

                if (isMain)
                {
                    if (allSignerGroupPropertyIDs.ContainsKey(workflowID) && allSignerGroupPropertyIDs[workflowID].Count > 0)
                    {
                        SysUtils.ReportInfoToEventLog("Found signers properties for main workflow  with IDs: " + string.Join(", ", allSignerGroupPropertyIDs[workflowID].ToArray()) + ".");
                    }
                    else
                    {
                        SysUtils.ReportToEventLog("Signers properties for main workflow not found.", System.Diagnostics.EventLogEntryType.Warning);
                    }
                    isMain = false;
                }
                else
                {
                    if (allSignerGroupPropertyIDs.ContainsKey(workflowID) && allSignerGroupPropertyIDs[workflowID].Count > 0)
                    {
                        SysUtils.ReportInfoToEventLog("Found signers properties for additional workflow " + workflowID + " with IDs: " + string.Join(", ", allSignerGroupPropertyIDs[workflowID].ToArray()) + ".");
                    }
                    else
                    {
                        SysUtils.ReportToEventLog("Signers properties in " + PermanentVault.Name + " " + PermanentVault.GetGUID() + " for additional workflow " + workflowID + " not found.", System.Diagnostics.EventLogEntryType.Warning);
                    }
                }
            }

            // Skip(1) leaves out the main workflow, which is first in the list.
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
        /// For each file that also exists in the previous object version with the same GUID, the
        /// previous file version number is adopted when the change time and size match, the version
        /// numbers differ and the name check passes. Any mismatch leaves the file's version
        /// unchanged. Without a previous version there is nothing to compare.
        /// </summary>
        private static void UpdateFileVersions(Vault vault, ObjVerEx objVerEx, ref List<MFDocuSignObjectFile> files)
        {
            if (objVerEx.PreviousVersion == null)
            {
                return;
            }

            ObjectFiles filesPrev = vault.ObjectFileOperations.GetFiles(objVerEx.PreviousVersion.ObjVer);
            foreach (MFDocuSignObjectFile file in files)
            {
                foreach (ObjectFile filePrev in filesPrev)
                {
                    // Files are matched across versions by GUID only.
                    if (filePrev.FileGUID == file.FileGUID)
                    {
                        // Each of these conditions ends the comparison for this file without
                        // changing its version: a different change time, a different size, an
                        // identical version number, or a failed name check.
                        if (file.ChangeTimeUtc.CompareTo(filePrev.ChangeTimeUtc) != 0)
                        {
                            break;
                        }
                        else if (file.LogicalSize != filePrev.LogicalSize)
                        {
                            break;
                        }
                        else if (file.Version == filePrev.Version)
                        {
                            break;
                        }
                        else if (!CheckNameEqualityInFileVersionMatching(vault, objVerEx, file, filePrev))
                        {
                            break;
                        }
                        file.Version = filePrev.FileVer.Version;
                        break;

                    }
                }
            }
        }

        /// <summary>
        /// Returns true when both the file-system name and the object title are unchanged.
        /// Otherwise it returns true when the class has a non-zero name property whose value is
        /// automatic, and false in every other case, which keeps the new file version.
        /// </summary>
        private static bool CheckNameEqualityInFileVersionMatching(Vault vault, ObjVerEx objVerEx, MFDocuSignObjectFile file, ObjectFile filePrev)
        {
            // Some other conditions could be added or removed as desired
            if (file.NameForFileSystem == filePrev.GetNameForFileSystem() && objVerEx.Title.Equals(objVerEx.PreviousVersion.Title))
            {
                return true;
            }
            else
            {
                ObjectClass objectClass = vault.ClassOperations.GetObjectClass(objVerEx.Class);
                if (objectClass.NamePropertyDef != 0 && vault.PropertyDefOperations.GetPropertyDef(objectClass.NamePropertyDef).AutomaticValueType != MFAutomaticValueType.MFAutomaticValueTypeNone)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Get Docusign account info for an email
        /// </summary>
        /// <param name="email">account email</param>
        /// <param name="accountId">DocuSign account ID</param>
        /// <param name="userId">the found DocuSign user's ID</param>
        /// <returns>true if can send</returns>
        private bool UserCanQuickSend(string accountId, string email, ref string userId)
        {
            // Looks up the account's active users by email, using the integration tokens. The
            // first user returned sets userId and decides the result through its CanSendEnvelope
            // setting, compared with "true" ignoring case. A missing email or no user returns
            // false. A user missing from the account or an integration user without admin rights
            // also returns false; other lookup errors stop the send with an
            // InformationalException.
            userId = "";
            if (string.IsNullOrEmpty(email))
            {
                return false;
            }
            // The lookup always runs with the integration tokens, not the user's, which is why the
            // integration user's admin rights matter.
            var client = MFDocuSign.GetClient(GetIntegrationTokens());
            UsersApi api = new UsersApi(client);
            try
            {
                UsersApi.ListOptions options = new UsersApi.ListOptions
                {
                    additionalInfo = "true",
                    status = "Active",
                    email = email
                };
                var response = api.List(accountId, options);

                // Only the first user is considered, and a null response counts as no users.
                foreach (var user in response?.Users ?? Enumerable.Empty<DocuSign.eSign.Model.UserInformation>())
                {
                    userId = user.UserId;
                    return string.Equals(user.UserSettings?.CanSendEnvelope, "true", StringComparison.OrdinalIgnoreCase);
                }

                return false;
            }
            catch (DocuSign.eSign.Client.ApiException e)
            {
                var failure = DocuSignAuthorization.ClassifyUserLookupError(e.Message, (string)e.ErrorContent?.ToString());
                switch (failure)
                {
                    case DocuSignAuthorization.UserLookupFailure.NoUserInAccount:
                        return false;
                    case DocuSignAuthorization.UserLookupFailure.IntegrationUserNotAdmin:
                        ReportIntegrationUserNotAdmin(e.Message);
                        return false;
                    default:
                        throw UserLookupFailed(email, e);
                }
            }
            catch (Exception e)
            {
                throw UserLookupFailed(email, e);
            }
        }

        // The integration user needs admin rights for the users List call. Only report this to the
        // Event Log once an hour at most, so a wholesale permission change can't flood
        // the log with the same message on every send.
        private long integrationUserNotAdminReportedTicks = 0;

        /// <summary>
        /// Limits the not-admin report to once an hour across threads. The last report time is read
        /// atomically, and CompareExchange lets only the thread that still sees that value write
        /// the log. The field starts at zero, so the first call always logs.
        /// </summary>
        private void ReportIntegrationUserNotAdmin(string docuSignMessage)
        {
            long now = System.DateTime.UtcNow.Ticks;
            long last = System.Threading.Interlocked.Read(ref integrationUserNotAdminReportedTicks);
            // Example: a report 20 minutes ago returns here, while one 61 minutes ago lets the
            // call go on to the exchange.
            if (now - last < TimeSpan.FromHours(1).Ticks) return;
            if (System.Threading.Interlocked.CompareExchange(
                    ref integrationUserNotAdminReportedTicks, now, last) != last) return;

            SysUtils.ReportErrorToEventLog(
                "Quick Send and Sign: The DocuSign integration user " + CurrentConfiguration().DocuSign_UserId +
                " is not a DocuSign administrator. M-Files can't check if users have their own DocuSign account, so documents are sent with the integration user account. To send with the users' own accounts, give the integration user administrator rights in DocuSign. This message is shown at most once an hour." +
                "\nDocuSign response: " + docuSignMessage);
        }

        // An account lookup failure leaves no envelope to fall back from, so the send is
        // stopped rather than guessed.
        private static InformationalException UserLookupFailed(string email, System.Exception ex)
        {
            // Logs the failure with the email and returns the exception for the caller to throw.
            SysUtils.ReportErrorMessageToEventLog(
                "Quick Send and Sign was stopped because M-Files couldn't check if the user " + email +
                " has a DocuSign account. No envelope was created. If the issue continues, check the DocuSign connection.\n", ex);
            return new InformationalException("DocuSign user couldn't be verified. Try again.");
        }

        /// <summary>
        /// Counts the signers whose status DocuSign reports as completed and returns that count
        /// over all signers. Example: two of three completed gives "2/3".
        /// </summary>
        private static string CountSigningProgress(Envelope envelope)
        {
            int count = 0;
            foreach (Signer signer in envelope.Recipients.Signers)
            {
                if (MFDocuSign.Completed(signer.Status))
                {
                    count++;
                }
            }
            return count.ToString() + "/" + envelope.Recipients.Signers.Count.ToString();
        }
        /// <summary>
        /// When the configuration is invalid, logs one error; each error finding is added to it
        /// when attribute validation passes and debug output is on, which enumerates
        /// CustomValidation with its side effects. When the configuration is valid, builds the
        /// workflow caches and loads the stored object range that the fetch needs.
        /// </summary>
        private void ValidateVault()
        {
            if (!this.IsValid(this.PermanentVault))
            {
                string errorMessages = "";
                if (this.ValidateConfigurationAttributes(this.PermanentVault, this.Configuration, out ValidationResultForValidation _)
                        && Configuration.AdvancedConf.DocuSign_Write_Debug_Information)
                {
                    // Only error and exception findings are listed, each as type, reference and
                    // description on one line.
                    foreach (ValidationFinding finding in CustomValidation(this.PermanentVault, this.Configuration).Where(f => ((f.Type == ValidationFindingType.Error) || (f.Type == ValidationFindingType.Exception))))
                    {
                        errorMessages += Enum.GetName(typeof(ValidationFindingType), finding.Type) + ": " + finding.Reference + ". " + finding.Description + "\n";
                    }
                }

                if (!string.IsNullOrEmpty(errorMessages))
                {
                    errorMessages = "\n\nDetails:\n" + errorMessages;
                }
                SysUtils.ReportToEventLog("The DocuSign configuration couldn't be validated. Go to the configuration in M-Files Admin and see the Local and Server validation tabs for details." + errorMessages, System.Diagnostics.EventLogEntryType.Error);
            }
            else
            {
                this.GetAllWorkflowConfigurations();
                this.objectRange = new MFObjectIDRange(this.PermanentVault);
            }
        }

        /// <summary>
        /// GetSecureRandomNumber excludes the upper bound, so codes fall between 1000 and 9998.
        /// </summary>
        private static int GenerateAccessCode()
        {
            return GetSecureRandomNumber(1000, 9999);
        }

        /// <summary>
        /// Sixteen characters, each chosen by an index drawn uniformly over the character set. The
        /// index's upper bound is the set's length, which is excluded.
        /// </summary>
        private static string GenerateSignatureTypePassword()
        {
            const string chars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ0123456789!@$?_-";
            return new string(Enumerable.Repeat(chars, 16).Select(s => s[GetSecureRandomNumber(0, s.Length)]).ToArray());
        }

        /// <summary>
        /// Returns a uniform value from minValue up to, but not including, maxValue, using
        /// cryptographic random bytes. Draws at or above limit, the largest multiple of range that
        /// fits in a uint, are redrawn so every remainder is equally likely. Equal bounds make
        /// range zero, and the modulo then throws.
        /// </summary>
        private static int GetSecureRandomNumber(int minValue, int maxValue)
        {
            uint range = (uint)(maxValue - minValue);
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            byte[] bytes = new byte[4];
            uint value;
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                do
                {
                    rng.GetBytes(bytes);
                    value = BitConverter.ToUInt32(bytes, 0);
                }
                while (value >= limit);
            }
            return (int)(minValue + (value % range));
        }

        /// <summary>
        /// Joins the authorization endpoint with response_type=code, the scope, the client ID and
        /// the redirect URI. The values are concatenated as stored, without URL encoding.
        /// </summary>
        private string BuildConsentUrl()
        {
            var azure = GetAzureConfiguration(false);
            return azure.AuthorizationEndpoint + "?response_type=code&scope=" + azure.Scope + "&client_id=" + azure.ClientId + "&redirect_uri=" + azure.RedirectUri;
        }

        /// <summary>
        /// Passed to the token provider so that it always reads the configuration currently loaded.
        /// </summary>
        public Configuration CurrentConfiguration()
        {
            return Configuration;
        }
        /// <summary>
        /// Creates a value list with the alias MF.VL.SignatureType unless one already exists. The
        /// item IDs are cast directly to SignatureType when an envelope-specific type is chosen, so
        /// they must keep matching that enum's numeric values. A failure while adding items is
        /// logged, and the list itself stays.
        /// </summary>
        private void CreateSignatureTypeValueList()
        {
            int signatureTypeValueListId = PermanentVault.ValueListOperations.GetValueListIDByAlias("MF.VL.SignatureType");
            if (signatureTypeValueListId != -1) return;

            var valueListAdmin = new MFilesAPI.ObjTypeAdminClass();
            valueListAdmin.ObjectType = new MFilesAPI.ObjTypeClass { RealObjectType = false, NameSingular = "DocuSign Envelope-Specific Signature Type", NamePlural = "DocuSign Envelope-Specific Signature Types" };
            valueListAdmin.SemanticAliases = new MFilesAPI.SemanticAliasesClass { Value = "MF.VL.SignatureType" };

            MFilesAPI.ObjTypeAdmin type = PermanentVault.ValueListOperations.AddValueListAdmin(valueListAdmin);
            MFilesAPI.ObjType valueList = type.ObjectType;

            try
            {
                PermanentVault.ValueListItemOperations.AddValueListItem(valueList.ID, new MFilesAPI.ValueListItemClass { ID = (int)SignatureType.DocuSignDefault, Name = "Docusign Default" }, true);
                PermanentVault.ValueListItemOperations.AddValueListItem(valueList.ID, new MFilesAPI.ValueListItemClass { ID = (int)SignatureType.DSElectronic, Name = "DS Electronic" }, true);
                PermanentVault.ValueListItemOperations.AddValueListItem(valueList.ID, new MFilesAPI.ValueListItemClass { ID = (int)SignatureType.DSEmail, Name = "DS Email" }, true);
                PermanentVault.ValueListItemOperations.AddValueListItem(valueList.ID, new MFilesAPI.ValueListItemClass { ID = (int)SignatureType.EUAdvanced, Name = "EU Advanced" }, true);
                PermanentVault.ValueListItemOperations.AddValueListItem(valueList.ID, new MFilesAPI.ValueListItemClass { ID = (int)SignatureType.IDnow, Name = "IDnow" }, true);
                PermanentVault.ValueListItemOperations.AddValueListItem(valueList.ID, new MFilesAPI.ValueListItemClass { ID = (int)SignatureType.SignerHeldEUQualified, Name = "Signer Held EU Qualified" }, true);
                PermanentVault.ValueListItemOperations.AddValueListItem(valueList.ID, new MFilesAPI.ValueListItemClass { ID = (int)SignatureType.EUAdvancedOneTimePassword, Name = "EU Advanced One Time Password" }, true);
            }
            catch (Exception)
            {
                SysUtils.ReportErrorToEventLog("Couldn't add the signature type value list.");
            }
        }

        /// <summary>
        /// Returns true only when the object's envelope ID is non-empty, differs from the previous
        /// version's value, and another object already holds the same text. Unchanged values pass,
        /// so an existing duplicate does not block later check-ins of the same object.
        /// </summary>
        private bool CheckDuplicateOfEnvelopeId(EventHandlerEnvironment env)
        {
            int envelopePropertyId = Configuration.MF_PD_DocuSign_Envelope?.ID ?? -1;
            PropertyValue docuSignEnvelopeIdProperty = null;
            var gotProperty = env.ObjVerEx.Properties.TryGetProperty(envelopePropertyId, out docuSignEnvelopeIdProperty);
            // A missing property or a null value is treated as empty, which ends the check.
            string docuSignEnvelopeId = (gotProperty ? docuSignEnvelopeIdProperty.TypedValue.Value != null ? docuSignEnvelopeIdProperty.TypedValue.Value.ToString() : "" : "");
            if (!gotProperty || docuSignEnvelopeId == "")
            {
                return false;
            }

            PropertyValue oldDocuSignEnvelopeIdProperty = null;
            var gotOldProperty = env.ObjVerEx.PreviousVersion?.Properties.TryGetProperty(envelopePropertyId, out oldDocuSignEnvelopeIdProperty) == true;
            string oldDocuSignEnvelopeId = (gotOldProperty ? oldDocuSignEnvelopeIdProperty.TypedValue.Value != null ? oldDocuSignEnvelopeIdProperty.TypedValue.Value.ToString() : "" : "");
            if (docuSignEnvelopeId == oldDocuSignEnvelopeId)
            {
                return false;
            }

            // An equality search on the text finds every holder in the event handler's session,
            // and the object itself is excluded by comparing object IDs.
            SearchCondition sc = new SearchCondition()
            {
                ConditionType = MFConditionType.MFConditionTypeEqual
            };
            sc.Expression.SetPropertyValueExpression(envelopePropertyId, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeText, docuSignEnvelopeId);
            return env.Vault.ObjectSearchOperations.SearchForObjectsByCondition(sc, false).ObjectVersions.ToObjVerExs(env.Vault)
                    .Any(obj => obj.ObjVer.ObjID.ID != env.ObjVer.ObjID.ID);
                    
        }

        /// <summary>
        /// Accepts codes from 1000 to 99999999 inclusive; any other value is replaced by a
        /// generated code.
        /// </summary>
        private static bool IsValidAccessCode(int accessCode)
        {
            return ((accessCode >= 1000) && (accessCode <= 99999999));
        }

        #region Automatic background fetch states

        private CancellationTokenSource TokenSource { get; set; }
        internal static VaultServerAttachment CurrentServer { get; private set; }
        #endregion

        /// <summary>
        /// Waiting fetch and licence-check tasks are cancelled before one of each is added, so
        /// restarts do not pile up duplicate recurring tasks.
        /// </summary>
        protected override void InitializeTaskManager()
        {
            base.InitializeTaskManager();

            // Without a task manager no recurring work is scheduled, so fetches and licence checks
            // never run.
            if (this.TaskManager == null)
            {
                return;
            }
            this.CancelFutureExecutions(DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringDocumentFetchTask);
            this.CancelFutureExecutions(DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringLicenseCheckTask);

            this.TaskManager.AddTask(this.PermanentVault, DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringDocumentFetchTask);
            this.TaskManager.AddTask(this.PermanentVault, DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringLicenseCheckTask);
        }

        /// <summary>
        /// Cancels tasks still waiting in the queue, optionally only those of one type. Running
        /// tasks are not touched. A failed cancel is logged, and the remaining cancels still run.
        /// </summary>
        protected virtual void CancelFutureExecutions(string queueId, string taskType = null)
        {
            var query = new TaskQuery();
            query.Queue(queueId);
            if (!string.IsNullOrWhiteSpace(taskType))
            {
                query.TaskType(taskType);
            }
            query.TaskState(MFTaskState.MFTaskStateWaiting);

            var allWaitingTasks = query.FindTasks<TaskDirective>(this.TaskManager);
            foreach (var t in allWaitingTasks)
            {
                try
                {
                    this.TaskManager.CancelWaitingTask(this.PermanentVault, t.TaskId);
                }
                catch 
                {
                    Helper.ReportInfoToEventLog("Could not cancel task with id " + t.TaskId);
                }
            }
        }

        #region Task processing
        #region Task Queues
        /// <summary>
        /// The fetch and the licence check share this sequential queue, so they never run at the
        /// same time on it.
        /// </summary>
        [TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorSequential)]
        public const string DocuSignBackgroundOperationTaskQueueId = "MFiles.DocuSign.SequentialTasksQueue";

        /// <summary>
        /// Configuration broadcasts use this concurrent queue.
        /// </summary>
        [TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent, MaxConcurrency = 10)]
        public const string DocuSignConcurrentBackgroundOperationTaskQueueId = "MFiles.DocuSign.ConcurrentTasksQueue";
        #endregion

        #region Task types
        public const string TaskTypeRecurringDocumentFetchTask = "TaskType.RecurringDocumentFetchTask";

        public const string TaskTypeRecurringLicenseCheckTask = "TaskType.RecurringLicenseCheckTask";

        public const string BroadcastTaskUpdateConfiguration = "BroadcastTask.UpdateConfiguration";
        #endregion

        /// <summary>
        /// Cancels waiting fetch tasks, schedules the next fetch for 20 minutes after this job
        /// completes, and then runs the fetch. The schedule time is converted to UTC for the task
        /// manager.
        /// </summary>
        [TaskProcessor(DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringDocumentFetchTask)]
        private void ProcessDocumentFetchTask(ITaskProcessingJob<TaskDirective> job)
        {
            Helper.ReportInfoToEventLog("Recurring document fetch task processing.");
            // Cancelling waiting duplicates first leaves the task queued by the completion handler
            // as the only scheduled fetch.
            CancelFutureExecutions(VaultApplication.DocuSignBackgroundOperationTaskQueueId, VaultApplication.TaskTypeRecurringDocumentFetchTask);
            // The next run is queued from the Completed event, so the 20 minutes count from the
            // end of this run, not from its start.
            job.Completed += (s, op) => TaskManager.AddTask(PermanentVault, DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringDocumentFetchTask, job.Directive, DateTime.Now.AddMinutes(20).ToUniversalTime());
            FetchDocuSignSignatureChanges();
        }

        /// <summary>
        /// Queues the next licence check for 24 hours after this job completes, then re-evaluates
        /// the licence, which can only lower IsLicenseValid.
        /// </summary>
        [TaskProcessor(DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringLicenseCheckTask)]
        private void ProcessLicenseCheckTask(ITaskProcessingJob<TaskDirective> job)
        {
            Helper.ReportInfoToEventLog("Recurring license check processing.");
            job.Completed += (s, op) => TaskManager.AddTask(PermanentVault, DocuSignBackgroundOperationTaskQueueId, TaskTypeRecurringLicenseCheckTask, job.Directive, DateTime.Now.AddHours(24).ToUniversalTime());
            CheckDocuSignLicenseStatusChanges();
        }

        #region Configuration update broadcast related

        /// <summary>
        /// Sends the configuration-changed broadcast on the concurrent queue so that other servers
        /// run BroadcastConfigurationChange.
        /// </summary>
        public void SendBroadcastConfigurationChange()
        {
            this.TaskManager.SendBroadcast(this.PermanentVault, DocuSignConcurrentBackgroundOperationTaskQueueId, BroadcastTaskUpdateConfiguration);
        }

        [BroadcastProcessor(DocuSignConcurrentBackgroundOperationTaskQueueId, BroadcastTaskUpdateConfiguration)]
        public void BroadcastConfigurationChange(IBroadcastProcessingJob<BroadcastDirective> job)
        {
            Helper.ReportInfoToEventLog("Received configuration update task message from another server. Reloading the configuration.");
            // The freshly loaded configuration is a new object, so this comparison by reference
            // reloads on every broadcast.
            if (this.Configuration != this.LoadConfiguration(this.PermanentVault, true))
            {
                // The freshly loaded configuration replaces the current one. Tokens are reset when
                // the integration user or the demo switch differs, and workflow caches are rebuilt
                // only if the vault validates.
                var oldConfiguration = this.Configuration;
                this.Configuration = this.LoadConfiguration(this.PermanentVault, true);
                // Null-conditional access allows a missing old configuration. Only these two
                // settings force new tokens.
                if (oldConfiguration?.DocuSign_UserId != Configuration?.DocuSign_UserId 
                        || oldConfiguration?.AdvancedConf?.DocuSign_Use_Demo_Environment != Configuration?.AdvancedConf?.DocuSign_Use_Demo_Environment)
                {
                    TokenProvider.Reset();
                }

                if (IsValid(PermanentVault))
                {
                    GetAllWorkflowConfigurations();
                    objectRange = objectRange ?? new MFObjectIDRange(PermanentVault);
                }
            }
        }

        #endregion
   
        #endregion
    }
}
