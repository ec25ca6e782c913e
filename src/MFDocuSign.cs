/*
 * Connects an M-Files vault application to the DocuSign eSignature API. It sends vault documents
 * as envelopes, polls envelope and recipient statuses back, voids running envelopes, opens a
 * sender view for a prepared envelope, and lists the account's signature providers. Most entry
 * points first ask VaultApp to confirm the connection, then build a fresh client from stored
 * tokens through GetClient. Retrieve drives polling: it batches envelope IDs, uses
 * CheckStatusOrRecipientChanges to pick envelopes worth a recipients query, then lets
 * SignerSigningStatus and CheckAdHocChanges decide whether each one is handed back for upload.
 * SignerSigningStatus shares state with the vault application by resetting and filling per-object
 * dictionaries held on VaultApp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using DocuSign.eSign.Api;
using DocuSign.eSign.Model;
using DocuSign.eSign.Client;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using System.Globalization;
using Newtonsoft.Json;

namespace DocuSignVaultApp
{
    public class MFDocuSign
    {
        /// <summary>
        /// Status strings are compared by exact, case-sensitive equality in Completed, Failed,
        /// SentStates and the change checks, so they must match the lowercase values the API
        /// returns.
        /// </summary>
        public const String StatusCompleted = "completed"; 
        public const String StatusVoided = "voided"; 
        public const String StatusDeleted = "deleted"; 
        public const String StatusDeclined = "declined"; 
        public const String StatusTimedOut = "timedout"; 
        public const String StatusSent = "sent"; 
        public const String StatusDelivered = "delivered"; 
        public const String StatusRemoved = "removed"; 
        public const String StatusCreated = "created";
        public const String DsEmailProviderName = "ds_email";
        public const String DsElectronicProviderName = "UniversalSignaturePen_ImageOnly";
        public const String EuAdvancedProviderName = "UniversalSignaturePen_OpenTrust_Hash_TSP";
        public const String IdNowProviderName = "DocuSign_EU_Qualified_IDnow_TSP";
        /// <summary>
        /// WarnLimit has two roles in Retrieve: it is the number of envelope IDs sent in one status
        /// query, and the margin below which the remaining rate-limit count raises the low-quota
        /// warning when query limiting is off.
        /// </summary>
        public const int WarnLimit = 50;

        /// <summary>
        /// VaultApp supplies tokens, the account, the current configuration and the shared
        /// per-object signer dictionaries; only the constructor sets it.
        /// </summary>
        public VaultApplication VaultApp { get; private set; }
        public MFDocuSign(VaultApplication vaultApp)
        {
            VaultApp = vaultApp;
        }
        /// <summary>
        /// A new client is built on every call against the account base URI from the tokens.
        /// Without explicit tokens it falls back to the vault application's stored tokens, so
        /// CreateEnvelope can act for a specific sender while the other methods use the stored
        /// ones. The bearer header is added to the new client's default headers, so every request
        /// from it carries the access token.
        /// </summary>
        public DocuSignClient GetClient(DocuSignTokens tokens = null)
        {
            tokens = tokens ?? VaultApp.DocuSignTokens;
            DocuSignClient client = new DocuSignClient(tokens.AccountBaseUri);

            // Assign the Authorization header with a token from an active user
            client.Configuration.DefaultHeader.Add("Authorization", "Bearer " + tokens.AccessToken);

            return client;
        }
        /// <summary>
        /// Sends the outgoing documents as one envelope whose status is sent. It returns null after
        /// logging if the connection check fails. It throws if identity verification is requested
        /// but cannot be read, or if the document properties yield no signers. Restricted document
        /// IDs go into signer construction and, unless ccSeeRestricted is set, are excluded for
        /// every carbon copy recipient.
        /// </summary>
        public EnvelopeSummary Upload(MFDocuSignDocumentsOutgoing mfDocs, MFDocuSignSigners mfSigners, String message, String bodyMessage, List<string> restrictedDocIDsList, List<int> allowedSignerGroupPropertyIDs, bool verifySignerID, String carbonCopies, bool ccSeeRestricted)
        {
            // ConfirmDocuSignApiConnection returns null or empty text on success; any other text
            // is the failure reason, which is logged before returning null.
            string message_err = VaultApp.ConfirmDocuSignApiConnection();
            if ( !string.IsNullOrEmpty(message_err))
            {
                SysUtils.ReportErrorToEventLog( "The DocuSign API connection couldn't be set up." + "\n\n" + message_err );
                return null;
            }

            DocuSignClient client = GetClient();
            string identityVerificationWorkflowId = "";
            if (verifySignerID)
            {
                try
                {
                    AccountsApi accountApi = new AccountsApi(client);
                    AccountIdentityVerificationResponse accountIdentityVerificationResponse = accountApi.GetAccountIdentityVerification(VaultApp.GetAccount().AccountId);
                    identityVerificationWorkflowId = accountIdentityVerificationResponse.IdentityVerification[0].WorkflowId;
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("The identity of the configured DocuSign account couldn't be verified in the vault " + VaultApp.PermanentVault.Name + " " + VaultApp.PermanentVault.GetGUID()
                                                + ". Make sure that \"Require Electronic Identification\" is set to \"Yes\" in the DocuSign integration configuration"
                                                + " and \"Identity Verification\" has been set up for the DocuSign account.", ex);
                }
            }

            EnvelopeDefinition envDef = new EnvelopeDefinition();
            envDef.EmailSubject = message;
            envDef.EmailBlurb = bodyMessage;
            // Notification settings come from the advanced configuration. The boolean switches are
            // passed as their ToString text, "True" or "False", because the Expirations, Reminders
            // and Notification constructors take strings.
            AdvancedConf advancedConf = VaultApp.CurrentConfiguration().AdvancedConf;
            String useAccountDefaultNotifications = advancedConf.DocuSign_Default_Use_Account_Default_Notifications.ToString();
            String expEn = advancedConf.DocuSign_Default_Envelope_Expire_Enabled.ToString();
            System.Int32 expAfter = advancedConf.DocuSign_Envelope_Expire_After_days;
            System.Int32 expWarn = advancedConf.DocuSign_Envelope_Expire_Warning_days;
            // A warning that would fall on or after the expiry day is replaced by 0. For example,
            // with expiry after 30 days, a warning at 30 or 45 days becomes 0, while a warning at
            // 25 days is kept.
            if (expWarn >= expAfter) expWarn = 0;
            string expAfter_s = expAfter.ToString();
            string expWarn_s = expWarn.ToString();
            Expirations Exp = new Expirations(expAfter_s, expEn, expWarn_s);
            String remEn = advancedConf.DocuSign_Default_Envelope_Reminder_Enabled.ToString();
            String remAfter_s = advancedConf.DocuSign_Envelope_Reminder_After_days.ToString();
            String remFreq_s = advancedConf.DocuSign_Envelope_Reminder_Frequency_days.ToString();
            Reminders Rem = new Reminders(remAfter_s, remEn, remFreq_s);
            envDef.Notification = new Notification(Exp, Rem, useAccountDefaultNotifications);


            envDef.Documents = mfDocs.ToDocuSignDocuments();
            envDef.Recipients = new Recipients();
            // Signers are built from the document tags of the same outgoing set, together with the
            // restricted IDs, the allowed signer group property IDs and the verification workflow
            // ID.
            envDef.Recipients.Signers = mfSigners.ToDocuSignSigners(mfDocs.GetDocumentTags(), restrictedDocIDsList, allowedSignerGroupPropertyIDs, identityVerificationWorkflowId);
            if (envDef.Recipients.Signers.Count == 0)
            {
                throw new InformationalException("No signers for document. Signing via Workflow requires one or more signers in document properties.");
            }
            // Carbon copy text may separate addresses by comma, semicolon, newline or space.
            // Pieces are trimmed and empty ones dropped, so two addresses written with "; "
            // between them yield two recipients, not three. Each address is used as both the name
            // and the email.
            if (!String.IsNullOrWhiteSpace(carbonCopies))
	        {
                IEnumerable<string> ccs  = carbonCopies.Split(',', ';', '\n', ' ').Select(p => p.Trim()).Where(p => !String.IsNullOrEmpty(p));
                List<CarbonCopy> cc_l = new List<CarbonCopy>();
                // Carbon copy recipient IDs continue after the last signer's RecipientId, so with
                // signers 1 and 2 the copies become 3, 4 and so on. This needs that RecipientId to
                // parse as an integer, and it keeps IDs unique only when the last signer has the
                // highest ID.
                int cc_id = Convert.ToInt32(envDef.Recipients.Signers[envDef.Recipients.Signers.Count-1].RecipientId) + 1; // Like a DocuSign_ID for Signers
                foreach (string email in ccs)
                {
                    var cc = new CarbonCopy();
                    cc.RecipientId = cc_id.ToString();
                    cc.Name = email;
                    cc.Email = email;
                    if (restrictedDocIDsList.Any() && !ccSeeRestricted) cc.ExcludedDocuments = restrictedDocIDsList;
                    cc_l.Add(cc);
                    cc_id++;
                }
                envDef.Recipients.CarbonCopies = cc_l;
            }
            // Setting the status to sent makes CreateEnvelope dispatch the envelope immediately
            // instead of saving it as a draft.
            envDef.Status = MFDocuSign.StatusSent;
            EnvelopesApi envelopeApi = new EnvelopesApi(client);
            EnvelopeSummary results = envelopeApi.CreateEnvelope(VaultApp.GetAccount().AccountId, envDef);

            // The whole summary is serialized to JSON for the event log, so every upload leaves a
            // record of the envelope ID and status the API returned.
            Helper.ReportInfoToEventLog(String.Format("EnvelopeSummary:\n{0}", JsonConvert.SerializeObject(results)));

            return results;
        }
        /// <summary>
        /// Polls DocuSign for the envelopes keyed in envelopeObjectDict and returns an incoming
        /// document for each envelope whose signer progress, final status or quick-send status must
        /// reach M-Files. IDs the API leaves out are appended to itemsToFinalize, and statuses
        /// receives the rate-limit summary built from the last headers read. It returns null after
        /// logging when the connection check fails. It returns early with the documents gathered so
        /// far when query limiting stops it.
        /// </summary>
        public List<MFDocuSignDocumentsIncoming> Retrieve(Dictionary<string, ObjectVersionAndProperties> envelopeObjectDict, Configuration configuration, int[] docuSignWorkflows, int[] sentForSigningStates, ref List<string> itemsToFinalize, ref String[] statuses)
        {
            string message = VaultApp.ConfirmDocuSignApiConnection();
            if (!String.IsNullOrEmpty(message ))
            {
                SysUtils.ReportErrorToEventLog("The DocuSign API connection couldn't be set up.\n\n" + message);
                return null;
            }

            List<MFDocuSignDocumentsIncoming> receivedDocs = new List<MFDocuSignDocumentsIncoming>();
            DocuSignClient client = GetClient();
            EnvelopesApi envelopeApi = new EnvelopesApi(client);
            // limit, remaining and reset hold the latest rate-limit header values across all
            // batches and recipient queries. "0" is what they report if no call succeeds.
            String limit = "0";
            String remaining = "0";
            String reset = "";
            bool sendWarning = false;
            int counter = 0;
            var groupSize = WarnLimit;
            // The captured counter grows with each key as GroupBy enumerates, so integer division
            // by groupSize puts keys 0–49 in group 0 and 50–99 in group 1. For example, 120 IDs
            // give batches of 50, 50 and 20. The trailing ToList builds all groups before any API
            // call.
            foreach (var envelopeIdsGroup in envelopeObjectDict.Keys.GroupBy(x => counter++ / groupSize).Select(g => g.ToList()).ToList()) // groups of the envelope ids by groupSize
            {
                bool apiCallSucceeded = true;
                EnvelopesApi.ListStatusChangesOptions options = new EnvelopesApi.ListStatusChangesOptions();
                // One batch becomes one status query, with IDs joined by semicolons. Recipients
                // are included so that CheckStatusOrRecipientChanges can read each envelope's
                // signers without another call.
                options.envelopeIds = String.Join(";", envelopeIdsGroup.ToArray());
                options.include = "recipients";

                Helper.ReportInfoToEventLog(String.Format("Fetching statuses for envelopes: {0}", options.envelopeIds));
                
                ApiResponse<EnvelopesInformation> envelopesInformationApiResponse = null;
                try
                {
                    // The WithHttpInfo variant is used because the response headers carry the
                    // rate-limit values read below. Both catch blocks log and mark the batch
                    // failed instead of stopping the whole poll.
                    envelopesInformationApiResponse = envelopeApi.ListStatusChangesWithHttpInfo(VaultApp.GetAccount().AccountId, options);

                }
                catch (DocuSign.eSign.Client.ApiException exception)
                {
                    apiCallSucceeded = false;

                    SysUtils.ReportErrorToEventLog(String.Format("Failed to execute DocuSign API query.\n{0}:{1}", exception.ErrorCode, exception.Message));
                }
                catch (Exception ex)
                {
                    apiCallSucceeded = false;

                    SysUtils.ReportErrorToEventLog("Failed to execute DocuSign API query.\n" + ex.Message);
                }

                // Envelope IDs of the group that the status response did not return are marked removed.
                if (envelopesInformationApiResponse != null && (envelopesInformationApiResponse.Data.Envelopes != null))
                    itemsToFinalize.AddRange(GetItemsToRemove(envelopeIdsGroup, envelopesInformationApiResponse.Data.Envelopes));

                // Only a successful call reads headers and processes envelopes. A failed batch
                // leaves the previous header values in place for the final status summary.
                if (apiCallSucceeded)
                {
                //extract headers from api response
                envelopesInformationApiResponse.Headers.TryGetValue("X-RateLimit-Limit", out limit);
                envelopesInformationApiResponse.Headers.TryGetValue("X-RateLimit-Remaining", out remaining);
                envelopesInformationApiResponse.Headers.TryGetValue("X-RateLimit-Reset", out reset);

                Helper.ReportInfoToEventLog(String.Format("EnvelopesInformation: {0}", envelopesInformationApiResponse.Data.ToJson()));

                IEnumerable<Envelope> envelopes = envelopesInformationApiResponse.Data.Envelopes;

                // Restrict envelope fetching because too many queires were executed.
                foreach (Envelope envelope in envelopes ?? Enumerable.Empty<Envelope>()) // Handle null list
                {
                    // When query limiting is on and fewer queries remain than the configured
                    // limit, polling stops at once: statuses is filled and only the documents
                    // found so far are returned. When it is off, dropping below WarnLimit (for
                    // example 30 remaining) only sets a flag. The check runs per envelope because
                    // the recipient query below refreshes remaining.
                    if (configuration.AdvancedConf.DocuSign_Use_DocuSign_Query_Limiting)
                    {
                        if (Int32.Parse(remaining) < configuration.AdvancedConf.DocuSign_Query_Limit)
                        {
                            statuses = Helper.ApiStatuses(limit, remaining, reset);

                            SysUtils.ReportErrorToEventLog("DocuSign envelope fetching is limited because the amount of envelope status queries is low.");

                            return receivedDocs;
                        }
                    }
                    else if ((Int32.Parse(remaining) - WarnLimit) < 0) sendWarning = true;


                    bool updateDoc = false;

                    //check final states and API updates to recipent statuses - only needed if MF message is missing
                    if (CheckStatusOrRecipientChanges(envelopeObjectDict[envelope.EnvelopeId], envelope, configuration))
                        {
                            // Check recipient statuses. envelope certificate doesn't contain the status so query recipients
                            ApiResponse<Recipients> recipientsApiResponse = envelopeApi.ListRecipientsWithHttpInfo(VaultApp.GetAccount().AccountId, envelope.EnvelopeId, null);
                            // Each envelope that may have changed costs one extra recipients
                            // query. Its Remaining header replaces the stored count, so the next
                            // envelope's limit check sees the current quota.
                            recipientsApiResponse.Headers.TryGetValue("X-RateLimit-Remaining", out remaining);
                            
                            // Three independent triggers can mark the document for update: a
                            // signer finishing in scope, a final envelope status, or a quick-send
                            // change. SignerSigningStatus runs first for every such envelope
                            // because it also fills the per-object signer dictionaries on
                            // VaultApp.
                            if (this.SignerSigningStatus(recipientsApiResponse.Data, envelopeObjectDict[envelope.EnvelopeId], sentForSigningStates)) updateDoc = true;

                            // force MF update after missed queries from API
                            if (FinalState(envelope.Status)) updateDoc = true;

                            //detect Quick send and sign changes
                            if (CheckAdHocChanges(envelopeObjectDict[envelope.EnvelopeId], envelope, configuration, docuSignWorkflows)) updateDoc = true;

                            // CheckAdHocChanges may have rewritten envelope.Status to sent, and
                            // this same Envelope instance goes into the incoming document, so that
                            // rewritten status is what the document carries.
                            if (updateDoc)
                            {
                                receivedDocs.Add(new MFDocuSignDocumentsIncoming(envelopeApi, envelope, VaultApp.GetAccount().AccountId, VaultApp));
                            }
                        }
                    }
                }
            }

            // The low-quota flag is only reported when debug logging is enabled; otherwise it has
            // no effect.
            if (Helper.debug && sendWarning)
                SysUtils.ReportErrorToEventLog("The number of the remaining DocuSign API queries is low. This can cause envelope sending or receiving to fail.");

            // The summary reflects the last header values read, which may come from a recipients
            // query rather than a status query.
            statuses = Helper.ApiStatuses(limit, remaining, reset);
            return receivedDocs;
        }
        /// <summary>
        /// Voids a running envelope with the given reason, then writes the voided envelope back to
        /// the given object through UploadToMFiles. It returns null after logging if the connection
        /// check fails. An envelope ID that cannot be fetched, or an update the API rejects,
        /// becomes an InformationalException shown to the user.
        /// </summary>
        public EnvelopeUpdateSummary voidSigningProcess(string envelopeID, string voidSigningMessage, ObjectVersionAndProperties objVersionAndProperties, Vault vault)
        {
            string message = VaultApp.ConfirmDocuSignApiConnection();
            if (!String.IsNullOrEmpty(message ))
            {
                SysUtils.ReportErrorToEventLog("The DocuSign API connection couldn't be set up.\n\n" + message);
                return null;
            }

            DocuSignClient client = GetClient();
            EnvelopesApi envelopeApi = new EnvelopesApi(client);
            String accountId = VaultApp.GetAccount().AccountId;
            
            // Update envelope, set status to void, add voidmessage
            var updateResults = default(EnvelopeUpdateSummary);
            List<MFDocuSignDocumentsIncoming> receivedDocs = new List<MFDocuSignDocumentsIncoming>();

            Envelope envelope = null;
            try
            {
                // The envelope is fetched first so the update sends back its current fields, with
                // only status, reason and purge state changed.
                envelope = envelopeApi.GetEnvelope(accountId, envelopeID);
            }
            catch (Exception ex)
            {
                throw new InformationalException("Sorry, but you can't cancel the signing process in " + VaultApp.PermanentVault.Name + " " + VaultApp.PermanentVault.GetGUID() + " because the value of the Envelope ID property has been changed after the process was started.\n\n" + ex.Message);
            }
            envelope.Status = MFDocuSign.StatusVoided;
            envelope.VoidedReason = voidSigningMessage;
            envelope.PurgeState = null; // Stop purging. 
            // SentForSigningState needs PurgeState to be not not set or will replace the documents with dummy. (needs discovery license in account)
            try
            {
                updateResults = envelopeApi.Update(accountId, envelopeID, envelope);
            }
            catch (Exception ex)
            {
                throw new InformationalException( "Sorry, but you can't cancel the signing process in " + VaultApp.PermanentVault.Name + " " + VaultApp.PermanentVault.GetGUID() 
                                                    + " because the signing process has already been completed.\n\n" + ex.Message);
            }

            // Query corresponding object and rename
            envelope = envelopeApi.GetEnvelope(accountId, envelopeID);
            // After the update, the envelope is fetched again so the incoming document reflects
            // the voided status as DocuSign now reports it. The list therefore holds exactly one
            // document.
            receivedDocs.Add(new MFDocuSignDocumentsIncoming(envelopeApi, envelope, accountId, VaultApp));
            try
            {
                foreach (var doc in receivedDocs)
                {
                    VaultApp.UploadToMFiles(doc, objVersionAndProperties, vault, true);
                }
            }
            finally
            {
                // Disposal runs in finally, so the incoming documents are released even when the
                // upload to M-Files throws; the exception still propagates to the caller.
                foreach (var doc in receivedDocs)
                {
                    doc.Dispose();
                }
            }

            return updateResults;
        }
        /// <summary>
        /// Reports whether any in-scope signer has completed or failed, and records those whose
        /// timestamp is newer than the object's latest change property. Signers linked to a vault
        /// object are stored in VaultApp.allNewSignersSignedObjectsInfo, grouped by group ID.
        /// Signers without an object ID go into allNewAddedSignersSignedInfo. Both per-object
        /// entries are cleared first, so each call replaces the previous results for that object
        /// ID.
        /// </summary>
        private bool SignerSigningStatus(Recipients recipients, ObjectVersionAndProperties objectVersionAndProperties, int[] sentForSigningStates)
        {
            bool anySignerFinished = false;
            List<int> allSignersJustSignedForThisDocument = new List<int>();
            bool allSignersSigningComplete = false;
            // The object's workflow ID selects its tracking entries. The current state comes from
            // the built-in State property, with -1 when that property is missing or empty.
            int workflowId = objectVersionAndProperties.Vault.ObjectPropertyOperations.GetWorkflowState(objectVersionAndProperties.ObjVer).Workflow.Value.GetLookupID();

            var docuSignWorkflowStatePropertyValue = MFiles.VAF.Common.PropertyValuesExtensionMethods.GetProperty(objectVersionAndProperties.Properties, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
            int currentStateID = -1;
            if (docuSignWorkflowStatePropertyValue != null && !docuSignWorkflowStatePropertyValue.Value.IsNULL())
            {
                currentStateID = docuSignWorkflowStatePropertyValue.Value.GetLookupID();
            }

            //Skip if the workflow isn't tracked and the current state is a sent for signing state.
            if (!VaultApp.trackSigningProcessPropertiesDict.ContainsKey(workflowId) && sentForSigningStates.Contains(currentStateID))
            {
                // Returning here happens before the shared dictionaries are reset, so earlier
                // results for this object stay as they were.
                return false;
            }

            //Resolve all the new sequence signer lookups
            if (VaultApp.trackSigningProcessPropertiesDict.ContainsKey(workflowId))
            {
                foreach (var keyValuePair in VaultApp.trackSigningProcessPropertiesDict[workflowId])
                {
                    // A tracking entry whose PendingSignersPropertyID is -1 lets every signer
                    // through. Otherwise, the lookup IDs in that pending signers property are
                    // collected, and signers whose object ID is not among them are skipped, unless
                    // no IDs were collected at all.
                    if (keyValuePair.Value.PendingSignersPropertyID == -1)
                    {
                        allSignersSigningComplete = true;
                    }
                    else
                    {
                        var pendingSignersPropertyValue = objectVersionAndProperties.Properties.SearchForPropertyEx(keyValuePair.Value.PendingSignersPropertyID, true);
                        if (pendingSignersPropertyValue != null)
                        {
                            foreach (Lookup singleLookup in pendingSignersPropertyValue.TypedValue.GetValueAsLookups())
                            {
                                allSignersJustSignedForThisDocument.Add(singleLookup.Item);
                            }
                        }
                    }
                }
            }

            //Prepare Dicts for this loop
            if (VaultApp.allNewSignersSignedObjectsInfo.ContainsKey(objectVersionAndProperties.ObjVer.ID))
            {
                VaultApp.allNewSignersSignedObjectsInfo[objectVersionAndProperties.ObjVer.ID].Clear();
            }
            else
            {
                VaultApp.allNewSignersSignedObjectsInfo.Add(objectVersionAndProperties.ObjVer.ID, new Dictionary<int, List<VaultApplication.SignedObjectInfo>>());
            }
            if (VaultApp.allNewAddedSignersSignedInfo.ContainsKey(objectVersionAndProperties.ObjVer.ID))
            {
                VaultApp.allNewAddedSignersSignedInfo[objectVersionAndProperties.ObjVer.ID].Clear();
            }
            else
            {
                VaultApp.allNewAddedSignersSignedInfo.Add(objectVersionAndProperties.ObjVer.ID, new List<VaultApplication.SignedInfo>());
            }

            //Go through all the signers.
            foreach (var signer in recipients.Signers)
            {
                //Prepare for each loop
                int objID = -1;
                int groupID = -1;
                // The first custom field carries the signer's vault object ID and the second its
                // group ID. A missing or empty first field leaves objID at -1, which routes the
                // signer to the added-signers list.
                if (signer.CustomFields != null && signer.CustomFields.Count > 0 && signer.CustomFields[0] != "")
                {
                    objID = Int32.Parse(signer.CustomFields[0]);
                    if (signer.CustomFields.Count > 1)
                    {
                        groupID = Int32.Parse(signer.CustomFields[1]);
                    }
                }

                //if signer corresponds to a signer lookup which was just signed. At least one of the current signers needs to have just signed the document if the workflow state sequence signing functionality is being used.
                //If it isn't finished compare the last modified time on the doc, against when the signer signed, if changed, process as normal. Any new signers need to be processed.
                if ((allSignersJustSignedForThisDocument.Contains(objID) || allSignersJustSignedForThisDocument.Count == 0) || allSignersSigningComplete || objID == -1)
                {
                    //Check if completed or failed
                    if (Completed(signer.Status) || Failed(signer.Status))
                    {
                        String timestamp;
                        bool performProcessSignatureLogic = true;
                        String reason = "";

                        // Completed signers use SignedDateTime. Declined, voided or otherwise
                        // failed signers use DeclinedDateTime, and a decline reason is kept
                        // wrapped in quotes, so Wrong version is stored as "Wrong version".
                        if (Completed(signer.Status))
                        {
                            timestamp = signer.SignedDateTime;
                        }
                        else
                        {
                            timestamp = signer.DeclinedDateTime;
                            if (!String.IsNullOrEmpty(signer.DeclinedReason)) reason = "\"" + signer.DeclinedReason + "\"";
                        }

                        if (objID != -1 && (allSignersJustSignedForThisDocument.Contains(objID) || allSignersJustSignedForThisDocument.Count == 0) || allSignersSigningComplete || objID == -1)
                        {
                            // Without the latest change property, nothing suppresses recording.
                            // With it, the signer time is parsed as UTC and cut to whole seconds
                            // before comparison. For example, a signature at 10:15:30.742 becomes
                            // 10:15:30 and is skipped when the property reads 10:15:30 or later.
                            if (objectVersionAndProperties.Vault.ObjectPropertyOperations.GetProperties(objectVersionAndProperties.ObjVer).Exists(VaultApp.CurrentConfiguration().MF_PD_DocuSign_LatestChange.ID))
                            {
                                //Decide if signature needs to be processed, signatures are possible external to MF.
                                //First timestamp check belongs to a specific signer.
                                DateTime lastModifiedTimestamp = (DateTime)objectVersionAndProperties.Vault.ObjectPropertyOperations.GetProperty(objectVersionAndProperties.ObjVer, VaultApp.CurrentConfiguration().MF_PD_DocuSign_LatestChange.ID).TypedValue.Value;
                                DateTime signerSignedTimestamp = DateTime.Parse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal); //Parse as universal. changes time correctly for the timezone. Makes for better comparison below.
                                signerSignedTimestamp = signerSignedTimestamp.AddMilliseconds(-signerSignedTimestamp.Millisecond); //Remove milliseconds from the signer completed timestamp
                                if (signerSignedTimestamp <= lastModifiedTimestamp)
                                {
                                    performProcessSignatureLogic = false;
                                }
                            }
                        }
                        if (performProcessSignatureLogic)
                        {
                            // Only signers with both an object ID and a group ID land in the
                            // grouped dictionary; a new group key gets a fresh one-item list. A
                            // signer with an object ID but no group ID is recorded nowhere, though
                            // it still counts as finished.
                            if (objID != -1 && groupID != -1)
                            {
                                if (VaultApp.allNewSignersSignedObjectsInfo[objectVersionAndProperties.ObjVer.ID].ContainsKey(groupID))
                                {
                                    VaultApp.allNewSignersSignedObjectsInfo[objectVersionAndProperties.ObjVer.ID][groupID]
                                        .Add(new VaultApplication.SignedObjectInfo { ObjId = objID, Name = signer.Name, Email = signer.Email, Timestamp = timestamp, Status = signer.Status, Reason = reason });
                                }
                                else
                                {
                                    VaultApp.allNewSignersSignedObjectsInfo[objectVersionAndProperties.ObjVer.ID].Add(groupID,
                                        new List<VaultApplication.SignedObjectInfo> { new VaultApplication.SignedObjectInfo { ObjId = objID, Name = signer.Name, Email = signer.Email, Timestamp = timestamp, Status = signer.Status, Reason = reason } });
                                }
                            }
                            else if (objID == -1)
                            {
                                VaultApp.allNewAddedSignersSignedInfo[objectVersionAndProperties.ObjVer.ID]
                                    .Add(new VaultApplication.SignedInfo { Name = signer.Name, Email = signer.Email, Timestamp = DateTime.Parse(timestamp), Status = signer.Status, Reason = reason });
                            }
                        }

                        // This is set for every finished signer in scope, even when the timestamp
                        // check suppressed recording. A true result therefore tells Retrieve to
                        // update the document even if no new entries were added.
                        anySignerFinished = true;
                    }
                }
            }
            return anySignerFinished;
        }
        /// <summary>
        /// Creates a new DocuSign envelope and returns the DocuSign sender view URL
        /// </summary>
        public String CreateEnvelope(List<Document> documents, String accountId, 
                                             String subject, String message, DocuSignTokens senderTokens, ref String envId, ref String statusChanged)
        {
            // The sender's own tokens are used instead of the stored ones, so the envelope is
            // created under that sender's authorization. No status is set on the definition,
            // unlike Upload.
            DocuSignClient client = GetClient(senderTokens);
            EnvelopesApi envelopeApi = new EnvelopesApi(client);

            EnvelopeDefinition envDef = new EnvelopeDefinition();
            envDef.EmailSubject = subject;
            envDef.EmailBlurb = message;
            String useAccountDefaultNotifications = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Default_Use_Account_Default_Notifications.ToString();
            String expEn = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Default_Envelope_Expire_Enabled.ToString();
            // Unlike Upload, the warning days are passed as configured, without being reset when
            // they reach the expiry days.
            String expAfter = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Envelope_Expire_After_days.ToString();
            String expWarn = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Envelope_Expire_Warning_days.ToString();
            Expirations Exp = new Expirations(expAfter, expEn, expWarn);
            String remEn = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Default_Envelope_Reminder_Enabled.ToString();
            String remAfter = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Envelope_Reminder_After_days.ToString();
            String remFreq = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Envelope_Reminder_Frequency_days.ToString();
            Reminders Rem = new Reminders(remAfter, remEn, remFreq);
            envDef.Notification = new Notification(Exp, Rem, useAccountDefaultNotifications);


            ReturnUrlRequest viewOptions = new ReturnUrlRequest
            {
                ReturnUrl = "https://www.docusign.com/"
            };

            // The documents are copied into a new list on the definition; the Document objects
            // themselves are shared with the caller.
            envDef.Documents = new List<Document>();
            foreach (Document doc in documents)
            {
                envDef.Documents.Add(doc);
            }

            // Create the envelope
            EnvelopeSummary envelopeSummary = envelopeApi.CreateEnvelope(accountId, envDef);
            String envelopeId = envelopeSummary.EnvelopeId;
            // envId and statusChanged are set before the sender view is requested, so the caller
            // still has the new envelope ID if that request throws.
            envId = envelopeId;
            statusChanged = envelopeSummary.StatusDateTime;

            // Obtain the sender view URL
            ViewUrl results = envelopeApi.CreateSenderView(accountId, envelopeId, viewOptions);
            // Any "send=1" in the returned URL is replaced by "send=0"; a URL without it is
            // returned unchanged.
            return results.Url.Replace("send=1","send=0");
        }
        /// <summary>
        /// Returns a list of the ending states that we need to update object versions according to.
        /// </summary>
        public static List<string> CompletedStates()
        {
            // Status options below
            return new List<string> { StatusCompleted, StatusVoided, StatusRemoved, StatusDeclined, StatusDeleted };
        }

        /// <summary>
        /// Checks if document envelope must be changed in envelope status or some recipient has signed or declined the signing.
        /// </summary>
        /// <returns>True if the envelope must be updated to M-Files</returns>
        private bool CheckStatusOrRecipientChanges(ObjectVersionAndProperties objectVersionAndProperties, Envelope envelope, Configuration configuration)
        {
            // The checks run in order and the first match decides. A final status returns true;
            // created returns false. A status property that is missing or blank in the vault
            // returns true, as does a vault status of created while the envelope is sent or
            // delivered. Otherwise the result is true only if a finished signer's SignedDateTime,
            // in UTC and cut to whole seconds, is later than the latest change property. Any
            // exception is logged and treated as no change.
            try
            {
                // Check if API cannot be used to change the status anymore
                if (FinalState(envelope.Status))
                    return true;

                // Unsend operation sets created, no changes needed.
                if (envelope.Status == StatusCreated)
                    return false;

                // Check if status change has been reflected in MF
                if (!objectVersionAndProperties.Vault.ObjectPropertyOperations.GetProperties(objectVersionAndProperties.ObjVer).Exists(configuration.MF_PD_DocuSign_Status.ID))
                    return true;

                // The status is read from the stored object version in the vault, not from the
                // passed Properties collection.
                var docuSignStatus = objectVersionAndProperties.Vault.ObjectPropertyOperations.GetProperty(objectVersionAndProperties.ObjVer, configuration.MF_PD_DocuSign_Status.ID);
                if (docuSignStatus == null || docuSignStatus.Value.IsNULL() || docuSignStatus.Value.DisplayValue == "")
                    return true;

                if (docuSignStatus.Value.DisplayValue == StatusCreated && SentStates(envelope.Status))
                    return true;

                // Check individual signers if none have changed states
                DateTime lastModifiedTimestamp = DateTime.Parse(objectVersionAndProperties.Vault.ObjectPropertyOperations.GetProperty(objectVersionAndProperties.ObjVer, configuration.MF_PD_DocuSign_LatestChange.ID).TypedValue.Value.ToString());
                // These signers come from the status query response, which is why Retrieve asks
                // for recipients to be included.
                foreach (Signer signer in envelope.Recipients.Signers)
                {
                    if (Completed(signer.Status) || Failed(signer.Status))
                    {
                        DateTime signerSignedTimestamp = DateTime.Parse(signer.SignedDateTime).ToUniversalTime();
                        signerSignedTimestamp = signerSignedTimestamp.AddMilliseconds(-signerSignedTimestamp.Millisecond);

                        if (signerSignedTimestamp > lastModifiedTimestamp )
                            return true;

                    }
                }
            }
            catch (Exception ex)
            {

                SysUtils.ReportErrorMessageToEventLog(string.Format("The signer status check was stopped because the check for {0} in the vault {1} {2} failed. Make sure that the \"Last modified\" timestamp and the signer status properties are correct for the DocuSign documents that are not yet completed.\n", Helper.ObjVerToString(objectVersionAndProperties.ObjVer), VaultApp.PermanentVault.Name, VaultApp.PermanentVault.GetGUID()), ex);
            }

            // False means Retrieve makes no recipients query and no update for this envelope.
            return false;
        }

        /// <summary>
        /// For quick-sent objects (outside the configured DocuSign workflows): true if the envelope is final, or was sent while the status is empty or created.
        /// </summary>
        /// <returns>True if the envelope must be updated to M-Files</returns>
        private bool CheckAdHocChanges(ObjectVersionAndProperties objectVersionAndProperties, Envelope envelope, Configuration configuration, int[] docuSignWorkflows)
        {
           // Objects in one of the configured DocuSign workflows always get false here; their
           // updates come from the other checks. A quick-send object gets true for a final
           // envelope status, or for a sent or delivered envelope while its status is empty or
           // created. The status is read from the passed Properties, not fetched again.
           try
            {
                var currentWorkflowID = objectVersionAndProperties.Vault.ObjectPropertyOperations.GetWorkflowState(objectVersionAndProperties.ObjVer).Workflow.Value.GetLookupID();

                //Only for objects outside the configured DocuSign workflows (quick send and sign).
                if (!docuSignWorkflows.Contains(currentWorkflowID))
                {
                    // Check if API cannot be used to change the status anymore
                    if (FinalState(envelope.Status))
                        return true;

                    // Check if status change has been reflected in MF
                    var docuSignStatus = MFiles.VAF.Common.PropertyValuesExtensionMethods.GetProperty(objectVersionAndProperties.Properties, configuration.MF_PD_DocuSign_Status.ID);
                    if (docuSignStatus == null || docuSignStatus.Value.IsNULL() || docuSignStatus.Value.DisplayValue == "" || docuSignStatus.Value.DisplayValue == StatusCreated )
                    {
                        // A delivered envelope is rewritten to sent here. The change affects the
                        // Envelope instance that Retrieve then passes to
                        // MFDocuSignDocumentsIncoming.
                        if (SentStates(envelope.Status))
                        {
                            //To prevent a loop, only update the document if its not still being set in the DocuSign configuration.
                            envelope.Status = StatusSent; //Set envelope.Status to Sent before emvelope is constructed into a document.
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                SysUtils.ReportErrorMessageToEventLog(string.Format("The signer status check for documents sent with quick send and sign was stopped because the check for {0} in the vault {1} {2} failed. Make sure that the \"Last modified\" timestamp and the signer status properties are correct for the DocuSign documents that are not yet completed.\n", Helper.ObjVerToString(objectVersionAndProperties.ObjVer), VaultApp.PermanentVault.Name, VaultApp.PermanentVault.GetGUID()), ex);
            }

            return false;
        }

        // The envelope IDs of the group that the status response did not return.
        static List<string> GetItemsToRemove(List<string> envelopeIdsGroup, List<Envelope> envelopes)
        {
            // Each batch ID is searched linearly in the response. For example, a batch of A, B and
            // C answered with A and C yields a result of only B.
            List<string> result = new List<string>();

            foreach (string envelopeId in envelopeIdsGroup)
            {
                bool missing = true;
                foreach (var envelope in envelopes)
                {
                    if (envelope.EnvelopeId == envelopeId)
                    {
                        missing = false;
                        break;
                    }
                }
                if (missing) result.Add(envelopeId);
            }
            return result;
        }

        public List<AccountSignatureProvider> GetSupportedSignatureProviders()
        {
            var message = VaultApp.ConfirmDocuSignApiConnection();
            // Unlike the other entry points, a failed connection check throws an
            // InformationalException instead of logging and returning null.
            if (!String.IsNullOrEmpty(message))
                throw new InformationalException("The DocuSign API connection couldn't be set up.\n" + message);

            DocuSignClient client = GetClient();
            AccountsApi accountsApi = new AccountsApi(client);
            AccountSignatureProviders accountSignatureProviderResponse = accountsApi.ListSignatureProviders(VaultApp.GetAccount().AccountId);
            return accountSignatureProviderResponse.SignatureProviders;
        }

        // Status methods
        // Checks if completed.
        public static bool Completed(String status)
        {
            // Only the exact string "completed" counts; other statuses, including null, return
            // false.
            return status == StatusCompleted;
        }
        // Checks if failed for some reason.
        public static bool Failed(String status)
        {
            // Declined, deleted, timedout and voided count as failed. "removed" is neither
            // completed nor failed, so FinalState returns false for it although CompletedStates
            // lists it.
            return status == StatusDeclined || status == StatusDeleted || status == StatusTimedOut || status == StatusVoided;
        }
        public static bool FinalState(String status)
        {
            return Completed(status) || Failed(status);
        }
        public static bool SentStates(String status)
        {
            // Sent and delivered both mean the envelope is out for signing. Callers use this to
            // detect a vault status still at created and to trigger quick-send updates.
            return status == StatusSent || status == StatusDelivered;
        }
    }
}
