using DocuSign.eSign.Model;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace DocuSignVaultApp
{
    /// <summary>
    /// DocuSign object wrapper for essential parameters (name, email, routingOrder)
    /// This class serves for both client and vault server
    /// </summary>
    public class MFDocuSignSigners
    {
        /// <summary>
        /// Wrapper for DocuSign signer parameters (name, email, routingOrder)
        /// </summary>
        public class MFDocuSignSigner
        {
            /// <summary>
            /// Signer's full name
            /// </summary>
            public string Name { get; protected set; }
            /// <summary>
            /// Signer's email address
            /// </summary>
            public string Email { get; protected set; }
            /// <summary>
            /// Signer's phone number for SMS, Phone and E+ authentication
            /// </summary>
            public string PhoneNumber { get; protected set; }
            /// <summary>
            /// Signer's routing number, used to define signers' signing order
            /// </summary>
            public string RoutingOrder { get; protected set; }

            /// <summary>
            /// Holds "{propertyName}.{n}", e.g. "Signers.2" for the second signer from property
            /// "Signers"; it is wrapped into "&lt;#DS.", "&lt;#DI." and "&lt;#DD." markers when
            /// tabs are built.
            /// </summary>
            public string DynamicPlaceholder { get; protected set; }

            public int SignerGroupPropID { get; protected set; }
            /// <summary>
            /// Read only in the AccessCode authentication branch, where it is written into the
            /// Signer as text.
            /// </summary>
            public int? AccessCode { get; protected set; }
            public string SignatureTypePassword { get; protected set; }
            //at this point we are using the Value List object ID of the signer
            public int? signerObjectID { get; protected set; }
            public RecipientAuthentication RecipientAuth { get; protected set; }
            public SignatureType SignatureType { get; protected set; }

            public MFDocuSignSigner(MFilesAPI.PropertyValue name, MFilesAPI.PropertyValue email, MFilesAPI.PropertyValue phone, RecipientAuthentication recipientAuth, SignatureType signatureType, Int32 routingOrder, string dynamicPlaceholder, int? accessCode, string signatureTypePassword, int signerGroupPropertyID, int signerObjectID)
            {
                Name = name.TypedValue.GetValueAsUnlocalizedText();
                Email = email.TypedValue.GetValueAsUnlocalizedText();
                RecipientAuth = recipientAuth;
                SignatureType = signatureType;
                // This reads the SignatureType property set on the line above, so the two
                // assignments must stay in this order; in every other case the phone argument is
                // never dereferenced, AddSigners may pass null for it, and PhoneNumber stays null.
                if (recipientAuth == RecipientAuthentication.Sms || recipientAuth == RecipientAuthentication.Phone || SignatureType == SignatureType.EUAdvanced)
                    PhoneNumber = phone.TypedValue.GetValueAsUnlocalizedText();
                // The Signer model takes routing order as a string, so the number is stored as
                // text; 2 becomes "2".
                RoutingOrder = routingOrder.ToString();
                DynamicPlaceholder = dynamicPlaceholder;
                AccessCode = accessCode;
                SignatureTypePassword = signatureType == SignatureType.EUAdvancedOneTimePassword ? signatureTypePassword : null;
                SignerGroupPropID = signerGroupPropertyID;
                this.signerObjectID = signerObjectID;

            }

            /// <summary>
            /// Converts MFDocuSignSigner to the DocuSign.eSign.Model.Signer class for starting the DocuSign process
            /// Only one signer at this moment
            /// </summary>
            /// <param name="index">A 0-based index for this signer</param>
            /// <returns>DocuSign.eSign.Model.Signer wrapper object</returns>
            public DocuSign.eSign.Model.Signer ToDocuSignSigner(int index, List<MFDocuSignDocumentTags> listDocTags, List<String> restrictedDocIDsList, List<int> allowedSignerGroupPropertyIDs, string workflowIDForVerification)
            {
                var signer = new DocuSign.eSign.Model.Signer();
                signer.Name = Name;
                signer.Email = Email;
                // Recipient IDs are 1-based positions: the signer at index 0 gets "1" and the
                // signer at index 3 gets "4".
                signer.RecipientId = (index + 1).ToString();
                signer.RoutingOrder = RoutingOrder;
                if (RecipientAuth == RecipientAuthentication.AccessCode)
                {
                    // The authentication branches are exclusive, so a signer gets at most one of
                    // access code, SMS, phone or knowledge checks.
                    signer.AccessCode = AccessCode.ToString();
                }
                else if (RecipientAuth == RecipientAuthentication.Sms)
                {
                    // The SMS number is PhoneNumber, which the constructor filled because Sms was
                    // chosen.
                    var smsAuth = new RecipientSMSAuthentication();
                    smsAuth.SenderProvidedNumbers = new List<string>();
                    smsAuth.SenderProvidedNumbers.Add(PhoneNumber);
                    signer.SmsAuthentication = smsAuth;
                    signer.RequireIdLookup = "true";//SMS authentication option uses ID check, with workflowId
                    signer.IdCheckConfigurationName = "SMS Auth $";
                }
                else if (RecipientAuth == RecipientAuthentication.Phone)
                {
                    var phoneAuth = new RecipientPhoneAuthentication();
                    // All three flags are off, so the call goes only to the sender-provided number
                    // and the recipient cannot supply a different one.
                    phoneAuth.RecordVoicePrint = "false";
                    phoneAuth.ValidateRecipProvidedNumber = "false";
                    phoneAuth.RecipMayProvideNumber = "false";
                    phoneAuth.SenderProvidedNumbers = new List<string>();
                    phoneAuth.SenderProvidedNumbers.Add(PhoneNumber);
                    signer.PhoneAuthentication = phoneAuth;
                    signer.RequireIdLookup = "true";//Phone authentication option uses ID check, with workflowId
                    signer.IdCheckConfigurationName = "Phone Auth $";
                }
                else if(RecipientAuth == RecipientAuthentication.Knowledge)
                {
                    signer.RequireIdLookup = "true";//Knowledge based Authentication uses ID check, with workflowId
                    signer.IdCheckConfigurationName = "ID Check";
                }
                // Each of the signature types below sets a single provider; any other type
                // leaves RecipientSignatureProviders unset.
                if(SignatureType == SignatureType.DSEmail)
                {
                    signer.RecipientSignatureProviders = new List<RecipientSignatureProvider>();
                    signer.RecipientSignatureProviders.Add(new RecipientSignatureProvider(null, null, MFDocuSign.DsEmailProviderName));
                }
                else if (SignatureType == SignatureType.DSElectronic)
                {
                    signer.RecipientSignatureProviders = new List<RecipientSignatureProvider>();
                    signer.RecipientSignatureProviders.Add(new RecipientSignatureProvider(null, null, MFDocuSign.DsElectronicProviderName));
                }
                else if (SignatureType == SignatureType.EUAdvanced || SignatureType == SignatureType.EUAdvancedOneTimePassword)
                {
                    signer.RecipientSignatureProviders = new List<RecipientSignatureProvider>();
                    // For EU Advanced the signer's phone number is passed in the provider options,
                    // which is why the constructor also reads the phone for EU Advanced.
                    signer.RecipientSignatureProviders.Add(new RecipientSignatureProvider(null, null, MFDocuSign.EuAdvancedProviderName,null, 
                        new RecipientSignatureProviderOptions(null, null, SignatureTypePassword, null, null, null, PhoneNumber,null)));
                }
                else if(SignatureType == SignatureType.IDnow)
                {
                    signer.RecipientSignatureProviders = new List<RecipientSignatureProvider>();
                    signer.RecipientSignatureProviders.Add(new RecipientSignatureProvider(null, null, MFDocuSign.IdNowProviderName));
                    }
               
                // Custom fields are positional: first the signer's value-list object ID, then the
                // signer group property ID, and anything reading them back depends on this order.
                List<string> customFields = new List<string>();
                customFields.Add(signerObjectID.ToString());
                customFields.Add(SignerGroupPropID.ToString());
                signer.CustomFields = customFields;

                // Identity verification is attached only when a workflow ID is given; null or
                // empty skips it.
                if (!string.IsNullOrEmpty(workflowIDForVerification))
                {
                    //we need to add the workflowId that was created on the beginning of the app in docusign.
                    var identVerification = new RecipientIdentityVerification();
                    identVerification.WorkflowId = workflowIDForVerification;
                    signer.IdentityVerification = identVerification;
                }

                // Exclusions are considered only when some documents are restricted; with an empty
                // list every signer sees every document.
                if (restrictedDocIDsList.Any())
                {
                    RestrictDocumentVisibility(restrictedDocIDsList, signer, allowedSignerGroupPropertyIDs, SignerGroupPropID);
                }

                // All three tab lists are created even if no marker matches, so the returned
                // Signer always carries non-null tab collections.
                signer.Tabs = new Tabs();
                signer.Tabs.SignHereTabs = new List<SignHere>();
                signer.Tabs.InitialHereTabs = new List<InitialHere>();
                signer.Tabs.DateSignedTabs = new List<DateSigned>();
                //add a SignHere for a particular matched signature placeholder
                if (index < MFTags.SignaturePlaceholdersCount())
                {
                    if (listDocTags.Exists(i => i.Signatures.Exists(j => j == MFTags.SignaturePlaceholder(index))))
                    {
                        // The tab is added only when some document's scanned signature list holds
                        // this signer's standard marker, and AnchorIgnoreIfNotPresent is set to
                        // "false".
                        var signHere = new SignHere();
                        signHere.AnchorString = MFTags.SignaturePlaceholder(index);
                        signHere.AnchorIgnoreIfNotPresent = "false";
                        signer.Tabs.SignHereTabs.Add(signHere);
                    }
                }
                // Dynamic marker example: DynamicPlaceholder "Signers.2" gives "<#DS.Signers.2#>";
                // a signer can get both a standard and a dynamic signature tab.
                if (listDocTags.Exists(i => i.Signatures.Exists(j => j == "<#DS." + DynamicPlaceholder + "#>")))
                {
                    var signHere = new SignHere();
                    signHere.AnchorString = "<#DS." + DynamicPlaceholder + "#>";
                    signHere.AnchorIgnoreIfNotPresent = "false";
                    signer.Tabs.SignHereTabs.Add(signHere);
                }
                //add InitialHere for a particular matched initials placeholder
                if (listDocTags.Exists(i => i.Initials.Exists(j => j == MFTags.InitialsPlaceholder(index))))
                {
                   // Initials follow the signature pattern, one tab for the indexed standard
                   // marker and one for the dynamic marker, each only when a document contains it.
                   var initialHere = new InitialHere();
                   initialHere.AnchorString = MFTags.InitialsPlaceholder(index);
                   initialHere.AnchorIgnoreIfNotPresent = "false";
                   signer.Tabs.InitialHereTabs.Add(initialHere);
                }
                if (listDocTags.Exists(i => i.Initials.Exists(j => j == "<#DI." + DynamicPlaceholder + "#>")))
                {
                    // The dynamic initials marker uses the same "{propertyName}.{n}" text with the
                    // "<#DI." prefix, e.g. "<#DI.Signers.2#>".
                    var initialHere = new InitialHere();
                    initialHere.AnchorString = "<#DI." + DynamicPlaceholder + "#>";
                    initialHere.AnchorIgnoreIfNotPresent = "false";
                    signer.Tabs.InitialHereTabs.Add(initialHere);
                }
                //add DateSigned for a particular matched date placeholder
                if (listDocTags.Exists(i => i.DateSigned.Exists(j => j == MFTags.DatePlaceholder(index))))
                {
                    // Date tabs repeat the same two checks against each document's DateSigned
                    // list.
                    var dateSigned = new DateSigned();
                    dateSigned.AnchorString = MFTags.DatePlaceholder(index);
                    dateSigned.AnchorIgnoreIfNotPresent = "false";
                    signer.Tabs.DateSignedTabs.Add(dateSigned);
                }
                if (listDocTags.Exists(i => i.DateSigned.Exists(j => j == "<#DD." + DynamicPlaceholder + "#>")))
                {
                    var dateSigned = new DateSigned();
                    dateSigned.AnchorString = "<#DD." + DynamicPlaceholder + "#>";
                    dateSigned.AnchorIgnoreIfNotPresent = "false";
                    signer.Tabs.DateSignedTabs.Add(dateSigned);
                }
                return signer;
            }

            /// <summary>
            /// Applies the restricted documents as exclusions only to a signer whose group property
            /// ID is not in the allowed list; signers from allowed groups keep full visibility.
            /// Every excluded signer receives the same list instance that was passed in.
            /// </summary>
            public static void RestrictDocumentVisibility(List<string> restrictedDocIDsList, DocuSign.eSign.Model.Signer signer, List<int> allowedSignerGroupPropertyIDs, int signerGroupPropID)
            {
                //check if signer has permission to see the document
                if (!allowedSignerGroupPropertyIDs.Contains(signerGroupPropID))
                {
                    signer.ExcludedDocuments = restrictedDocIDsList;
                }
            }
        }

        /// <summary>
        /// Collection of essential parameters for the signers
        /// </summary>
        public List<MFDocuSignSigner> Signers { get; set; }
        public Configuration Config { get; protected set; }
        public MFDocuSignSigners(Configuration config)
        {
            Config = config;
            Signers = new List<MFDocuSignSigner>();
        }

        /// <summary>
        /// Fills out the Signers structure with all signers base on Signers Name, Email and RoutingOrder objects
        /// </summary>
        /// <param name="vault">Vault object for constructing the transaction in the server</param>
        /// <param name="signersLookupProperty">Signers Lookups object</param>
        public void AddSigners(MFilesAPI.Vault vault, MFilesAPI.PropertyValue signersLookupProperty, RecipientAuthentication recipientAuth, SignatureType signatureType, VaultApplication.SignerPropId propertiesIDOfSigner, int routingOrder, bool ignoreRoutingOrder, int? accessCode, string signatureTypePassword, string propertyName, int signerGroupPropertyID)
        {

            // Each alias is a property ID, and -1 is treated as unresolved: a missing name or
            // email alias stops the send with an InformationalException naming the vault.
            var nameAlias = propertiesIDOfSigner.Name;
            var emailAlias = propertiesIDOfSigner.Email;
            var phoneAlias = propertiesIDOfSigner.Phone;

            if (nameAlias == -1)
            {
                throw new InformationalException($"The document cannot be sent for signing because an alias for the signer's name is not defined, or is not unique in the vault ({vault.Name} {vault.GetGUID()}).");
            }
            if (emailAlias == -1)
            {
                throw new InformationalException($"The document cannot be sent for signing because an alias for the signer's email is not defined, or is not unique in the vault ({vault.Name} {vault.GetGUID()}).");
            }
            // The phone alias is required only in the three cases in which the constructor reads a
            // phone number.
            if (recipientAuth == RecipientAuthentication.Sms || recipientAuth == RecipientAuthentication.Phone || signatureType == SignatureType.EUAdvanced)
            {
                if (phoneAlias == -1)
                {
                    throw new InformationalException($"The document can't be sent for signing because the alias for the signer's phone number is not set. SMS, phone call or EuAdvanced authentication is enabled for the signer group in the vault ({vault.Name} {vault.GetGUID()}).");
                }
            }

            //Collect the signer objects' ObjVers
            MFilesAPI.ObjVers objectsToSign = new MFilesAPI.ObjVers();
            // Each lookup's type, item and version form an ObjVer so all signer objects can be
            // loaded in one batch call; Add with index -1 appends.
            foreach (MFilesAPI.Lookup lookup in signersLookupProperty.TypedValue.GetValueAsLookups())
            {
                MFilesAPI.ObjVer objVerSigners = new MFilesAPI.ObjVer();
                objVerSigners.Type = lookup.ObjectType;
                objVerSigners.ID = lookup.Item;
                objVerSigners.Version = lookup.Version;
                objectsToSign.Add(-1, objVerSigners);
            }
            

            //retrieve the MV of all the values of the lookup in Signers
            var objectVersionPropertiesList = vault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(objectsToSign, true, false, false, true);
            // signerNumber restarts at 0 on every call, so numbering is per property: calls for
            // properties "A" then "B" give "A.1", "A.2" and "B.1".
            int signerNumber = 0;

            // Prefixes are registered once per call, and only when the lookup resolved to at least
            // one object.
            if (objectVersionPropertiesList.Count > 0)
            {
                MFTags.AddDynamicSignaturePlaceholderPrefix(Regex.Escape("<#DS." + propertyName + "."));
                MFTags.AddDynamicInitialsPlaceholderPrefix(Regex.Escape("<#DI." + propertyName + "."));
                MFTags.AddDynamicDatePlaceholderPrefix(Regex.Escape("<#DD." + propertyName + "."));
            }
            foreach (MFilesAPI.ObjectVersionAndProperties objectVersionProperties in objectVersionPropertiesList)
            {
                MFilesAPI.PropertyValue nameProp = null;
                //getting name property from the value
                try
                {
                    // Any exception from GetProperty becomes null, so a missing property, a NULL
                    // value and an empty display value all end in the same message naming the
                    // signer's object ID.
                    nameProp = objectVersionProperties.Properties.GetProperty(nameAlias);
                }
                catch (Exception)
                {
                    nameProp = null;
                }
                if(null == nameProp || nameProp.TypedValue.IsNULL() || nameProp.TypedValue.DisplayValue == "")
                {
                    throw new InformationalException($"The document cannot be sent for signing because the DocuSign signer {string.Format("(ID = {0}) has no name defined ", objectVersionProperties.ObjVer.ID)}or name alias is incorrect in the vault ({vault.Name} {vault.GetGUID()}).");
                }
                //getting email property from the value
                MFilesAPI.PropertyValue emailProp = null;
                try
                {
                    emailProp = objectVersionProperties.Properties.GetProperty(emailAlias);                    
                }
                catch (Exception)
                {
                    emailProp = null;
                }
                if(null == emailProp || emailProp.TypedValue.IsNULL() || emailProp.TypedValue.DisplayValue == "")
                {
                    throw new InformationalException($"The document cannot be sent for signing because the DocuSign signer {string.Format("(ID = {0}) has no email defined ", objectVersionProperties.ObjVer.ID)}or email alias is incorrect in the vault ({vault.Name} {vault.GetGUID()}).");
                }
                MFilesAPI.PropertyValue phoneProp = null;
                // Same three-case rule as above; otherwise phoneProp stays null and is passed as
                // null to the constructor.
                if (recipientAuth == RecipientAuthentication.Sms || recipientAuth == RecipientAuthentication.Phone || signatureType == SignatureType.EUAdvanced)
                {
                    //getting phone number from the value
                    try
                    {
                        phoneProp = objectVersionProperties.Properties.GetProperty(phoneAlias);
                    }
                    catch (Exception)
                    {
                        phoneProp = null;
                    }
                    if(null == phoneProp || phoneProp.TypedValue.IsNULL() || phoneProp.TypedValue.DisplayValue == "")
                    {
                        throw new InformationalException($"The document can't be sent for signing because the DocuSign signer {string.Format("(ID = {0}) has no phone number defined ", objectVersionProperties.ObjVer.ID)}or phone number alias is incorrect. in the vault ({vault.Name} {vault.GetGUID()}).");
                    }
                }
                // Incremented before use, so the first signer is number 1.
                signerNumber++;
                var dynamicPlaceholder = propertyName + "." + signerNumber.ToString();
                //This is the ID of the objects in the Value List
                var signerObjectID = objectVersionProperties.ObjVer.ID;
                // Every signer from one call gets the same routing order, routingOrder + 1:
                // routingOrder 0 gives all of them "1", and routingOrder 2 gives "3". Ignoring
                // routing order puts them at 1, alongside any other group whose order is 1.
                if (!ignoreRoutingOrder)
                {
                    Signers.Add(new MFDocuSignSigner(nameProp, emailProp, phoneProp, recipientAuth, signatureType, routingOrder + 1, dynamicPlaceholder, accessCode, signatureTypePassword, signerGroupPropertyID, signerObjectID));
                }
                else
                {
                    //if Ignore Routing Order is ticked, we set all signers routing order to 1 (which means all are same order)
                    Signers.Add(new MFDocuSignSigner(nameProp, emailProp, phoneProp, recipientAuth, signatureType, 1, dynamicPlaceholder, accessCode, signatureTypePassword, signerGroupPropertyID, signerObjectID));
                }

                // Markers are registered in the same order as signers are appended, so a marker's
                // position in the MFTags lists matches its signer's index in Signers as long as
                // both started empty.
                MFTags.AddDynamicSignaturePlaceholder("<#DS." + dynamicPlaceholder + "#>");
                MFTags.AddDynamicInitialsPlaceholder("<#DI." + dynamicPlaceholder + "#>");
                MFTags.AddDynamicDatePlaceholder("<#DD." + dynamicPlaceholder + "#>");
            }

            // Checks the total collected so far, including earlier calls; a lookup with no values
            // throws only if no earlier call added signers.
            if (Signers.Count == 0)
            {
                throw new InformationalException("At least one signer must be defined in the metadata of the object.");
            }
            
        }

        /// <summary>
        /// Converts collections of MFDocuSignSigner to a List of DocuSign.eSign.Model.Signer objects
        /// </summary>
        public List<DocuSign.eSign.Model.Signer> ToDocuSignSigners(List<MFDocuSignDocumentTags> docTags, List<String> restrictedDocIDsList, List<int> allowedSignerGroupPropertyIDs, string workflowIDForVerification)
        {
            // A document needs as many signers as the largest of its initials, signature and date
            // marker counts; e.g. one with 3 signature markers and 1 date marker needs 3, so with
            // 2 signers its name is listed and the send stops.
            var documentsLackingSigners = docTags
                                                .Select(t => new { Name = t.DocumentName, MaxCount = Math.Max(t.Initials.Count, Math.Max(t.Signatures.Count, t.DateSigned.Count)) })
                                                .Where(t => t.MaxCount > Signers.Count)
                                                .ToList();

            if (documentsLackingSigners.Any())
            {
                // Aggregate joins the names with ", "; it is reached only when the list is
                // non-empty, so it never sees an empty sequence.
                throw new InformationalException("The metadata of the object does not contain enough signers for the following documents: " +
                                                 documentsLackingSigners.Select(t => t.Name).Aggregate((current, next) => current + ", " + next));
            }

            var list = new List<DocuSign.eSign.Model.Signer>();
            // Each signer's position in Signers becomes its index, which picks its standard
            // markers and its recipient ID, so the order in which groups were added decides which
            // "<#DS1#>"-style marker each signer owns.
            list.AddRange(Signers
                                 .Select((t, index) => t.ToDocuSignSigner(index, docTags, restrictedDocIDsList, allowedSignerGroupPropertyIDs, workflowIDForVerification))
                                 .ToList());
            return list;
        }

        /// <summary>
        /// True when at least one signer has been added
        /// </summary>
        public bool IsValid()
        {
            // True exactly when Signers is non-empty; AddSigners requires a name and an email for
            // every signer before it adds any of them.
            if(Signers.Count == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }

}
