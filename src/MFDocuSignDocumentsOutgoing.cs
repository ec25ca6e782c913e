/*
 * Downloads the PDF files of a vault object, searches each for placeholder tags within a
 * configured time budget, and turns them into DocuSign documents. A timer sets SearchShouldStop
 * once the budget runs out. Each document receives that field by reference, so the tag search it
 * runs sees the flag change while it is working.
 */
using DocuSign.eSign.Api;
using DocuSign.eSign.Model;
using MFilesAPI;
using System.Collections.Generic;
using System.Timers;

namespace DocuSignVaultApp
{
	public class MFDocuSignDocumentsOutgoing : MFDocuSignDocuments
	{
		public MFDocuSignDocumentsOutgoing(Vault vault, List<MFDocuSignObjectFile> objFiles, string directoryPath, Configuration config) : base (directoryPath)
		{
            this.SearchShouldStop = false;
            // The limit is in seconds and the timer interval in milliseconds, so a limit of 30
            // gives 30000. The timer starts once for all files, so the budget covers them
            // together, not each file.
            this.StopTimer.Interval = config.AdvancedConf.DocuSign_Placeholder_Search_Limit * 1000;
            this.StopTimer.Elapsed += this.TimeoutChecker;
            this.StopTimer.Start();

			foreach (MFDocuSignObjectFile objFile in objFiles)
			{
				// Keeps only files whose extension is pdf in any letter case, and skips a file
				// whose title equals the configured summary document name.
				if (objFile.Extension.ToLower() == "pdf" && objFile.Title != config.AdvancedConf.DocuSign_Summary_Document_Name)
				{
                    this.MFDocs.Add(new MFDocuSignDocumentOutgoing(vault, objFile, directoryPath, ref this.SearchShouldStop));
                }
			}

            this.StopTimer.Stop();

			// When no PDF qualifies there is nothing to send, and this is reported as an
			// InformationalException.
			if (this.MFDocs.Count == 0)
			{
                throw new MFiles.VAF.Configuration.InformationalException("The object does not contain any PDF documents to be sent for signing.");
            }
        }

		public List<Document> ToDocuSignDocuments()
		{
			List<Document> dsDocs = new List<Document>();
			foreach (MFDocuSignDocumentOutgoing doc in this.MFDocs)
			{
				if (!doc.IsSummary)
				{
					dsDocs.Add(doc.ToDocuSignDocument());
				}
			}
			return dsDocs;
		}

		/// <summary>
		/// The |= operator does not short-circuit, so every document hides its placeholders even
		/// after an earlier one has already reported a change.
		/// </summary>
		public bool HidePlaceholders()
		{
			bool updateRequired = false;
			foreach (MFDocuSignDocumentOutgoing doc in this.MFDocs)
			{
				updateRequired |= doc.HidePlaceHolders();
			}
			return updateRequired;
		}

		public List<MFDocuSignDocumentTags> GetDocumentTags()
		{
			List<MFDocuSignDocumentTags> docTags = new List<MFDocuSignDocumentTags>();
			foreach (MFDocuSignDocumentOutgoing doc in this.MFDocs)
			{
				docTags.Add(doc.DocumentTags);
			}
			return docTags;
		}
        /// <summary>
        /// Runs on a timer thread, and stopping the timer makes the budget fire only once.
        /// </summary>
        private void TimeoutChecker(object sender, ElapsedEventArgs e)
		{
            this.SearchShouldStop = true;
            this.StopTimer.Stop();
        }

    }
}
