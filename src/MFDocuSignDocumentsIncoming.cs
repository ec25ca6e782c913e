/*
 * Lists the documents of a DocuSign envelope, logs that list as JSON, then downloads each document
 * into the application's directory and keeps it in MFDocs, using the summary settings from the
 * current configuration.
 */
using DocuSign.eSign.Api;
using DocuSign.eSign.Model;
using MFiles.VAF.Common;
using MFilesAPI;

namespace DocuSignVaultApp
{
	public class MFDocuSignDocumentsIncoming : MFDocuSignDocuments
	{
		public Envelope Envelope { get; protected set; }
			
		public MFDocuSignDocumentsIncoming(EnvelopesApi envelopesApi, Envelope envelope, string accountId, VaultApplication vaultApp) : base(vaultApp.DirectoryPath)
		{
			this.Envelope = envelope;

			// Each document is downloaded inside its own constructor, so a failure on any one of
			// them ends this constructor with an exception.
			EnvelopeDocumentsResult docsList = envelopesApi.ListDocuments(accountId, this.Envelope.EnvelopeId);
            Helper.ReportInfoToEventLog(string.Format("EnvelopeDocumentsResult: {0}", docsList.ToJson()));

            // Create an MFDocuSignDocument object from each of the downloaded documents then add it to the list
            foreach (EnvelopeDocument doc in docsList.EnvelopeDocuments)
			{
                this.MFDocs.Add(new MFDocuSignDocumentIncoming(envelopesApi, this.Envelope, accountId, doc, vaultApp.DirectoryPath, vaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Summary_Include, vaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Summary_Document_Name));
			}
			// An envelope that yields no documents raises an InformationalException naming the
			// vault, instead of producing an empty collection.
			if (this.MFDocs.Count == 0)
			{
                throw new MFiles.VAF.Configuration.InformationalException($"M-Files did not receive any documents from DocuSign to vault {vaultApp.PermanentVault.Name} {vaultApp.PermanentVault.GetGUID()}. If the issue persists, contact your M-Files administrator.");
            }
        }
	}
}
