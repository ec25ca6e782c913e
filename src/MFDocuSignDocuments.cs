/*
 * Builds the document sets for an envelope in both directions. The incoming set lists an
 * envelope's documents, logs the list and downloads each one. The outgoing set downloads a vault
 * object's PDF files under a time limit: a timer sets a shared stop flag that each tag scan
 * watches. The outgoing set then offers Base64 conversion, placeholder hiding and tag collection.
 */
using DocuSign.eSign.Model;
using MFiles.VAF.Core;
using MFilesAPI;
using System;
using System.Collections.Generic;
using Timer = System.Timers.Timer;

namespace DocuSignVaultApp
{
	public class MFDocuSignDocumentsIncoming : MFDocuSignDocuments
	{

		public Envelope Envelope { get; protected set; }
		public MFDocuSignDocumentsIncoming(
			DocuSign.eSign.Api.EnvelopesApi envelopesApi,
			Envelope envelope,
			string accountId,
			VaultApplication vaultApp) : base(vaultApp.DirectoryPath)
		{
			this.Envelope = envelope;
			var docsList = envelopesApi.ListDocuments(accountId, this.Envelope.EnvelopeId);
			Helper.ReportInfoToEventLog(
				string.Format("EnvelopeDocumentsResult: {0}",
				docsList.ToJson())
				);
			for (int i = 0; i < docsList.EnvelopeDocuments.Count; i++)
				this.MFDocs.Add(new MFDocuSignDocumentIncoming(
					envelopesApi, 
					this.Envelope, 
					accountId, 
					docsList.EnvelopeDocuments[i],
					vaultApp.DirectoryPath,
					vaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Summary_Include,
					vaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Summary_Document_Name));
			// An envelope with no documents is reported as an error instead of yielding an empty
			// set.
			if (this.MFDocs.Count == 0)
			{
				throw new InformationalException($"M-Files did not receive any documents from DocuSign to vault {vaultApp.PermanentVault.Name} {vaultApp.PermanentVault.GetGUID()}. If the issue persists, contact your M-Files administrator.");
			}
		}
	}
	
	public class MFDocuSignDocumentsOutgoing : MFDocuSignDocuments
    {
		public MFDocuSignDocumentsOutgoing(MFilesAPI.Vault vault, List<MFDocuSignObjectFile> objFiles, string directoryPath, Configuration config) : base(directoryPath)
        {
            this.SearchShouldStop = false;
			
            // The limit is in seconds and Interval takes milliseconds: a limit of 30 gives 30000;
            // a limit of 0 or less makes the Interval setter throw.
            this.StopTimer.Interval = config.AdvancedConf.DocuSign_Placeholder_Search_Limit * 1000;
			this.StopTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.TimeoutChecker);
			this.StopTimer.Start();
            foreach (MFDocuSignObjectFile objfile in objFiles)
            {
                // Lower-casing lets "PDF" match, and files titled like the summary document are
                // left out.
                if (objfile.Extension.ToLower() != "pdf" || objfile.Title == config.AdvancedConf.DocuSign_Summary_Document_Name)
                    continue;
                this.MFDocs.Add(new MFDocuSignDocumentOutgoing(vault, objfile, directoryPath, ref this.SearchShouldStop));
            }
            // The timer is stopped once all files are scanned, so a late tick no longer sets the
            // stop flag.
            this.StopTimer.Stop();
            if (this.MFDocs.Count == 0)
                throw new InformationalException("The object does not contain any PDF documents to be sent for signing.");
        }

        public List<DocuSign.eSign.Model.Document> ToDocuSignDocuments()
		{
			var result = new List<DocuSign.eSign.Model.Document>();
			foreach (MFDocuSignDocumentOutgoing doc in this.MFDocs)
			{
				if (!doc.IsSummary)
					result.Add(doc.ToDocuSignDocument());
			}
			return result;
		}

        public bool HidePlaceholders()
        {
			bool result = false;
            foreach (MFDocuSignDocumentOutgoing doc in this.MFDocs)
            {
                // |= does not short-circuit, so every document hides its placeholders; the result
                // is true if any one needed an update.
                result |= doc.HidePlaceHolders();
            }
            return result;
        }

        public List<MFDocuSignDocumentTags> GetDocumentTags()
        {
            List<MFDocuSignDocumentTags> DocTagsList = new List<MFDocuSignDocumentTags>();
            foreach(MFDocuSignDocumentOutgoing doc in this.MFDocs)
            {
                DocTagsList.Add(doc.DocumentTags);
            }
            return DocTagsList;
        }

        /// <summary>
        /// Runs on a timer thread when the limit passes; stopping the timer makes it fire once
        /// instead of repeating.
        /// </summary>
        private void TimeoutChecker(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.SearchShouldStop = true;
            this.StopTimer.Stop();
        }
    }
}
