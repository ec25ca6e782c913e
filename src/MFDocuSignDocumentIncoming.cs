/*
 * Downloads one document of a DocuSign envelope into a file under the given directory. When
 * summaries are included and this is the summary document, its name becomes summaryName.
 */
using DocuSign.eSign.Api;
using DocuSign.eSign.Model;
using MFilesAPI;
using System;
using System.IO;

namespace DocuSignVaultApp
{
	public class MFDocuSignDocumentIncoming : MFDocuSignDocument
	{
		public MFDocuSignDocumentIncoming(EnvelopesApi envelopesApi, Envelope envelope, string accountId, EnvelopeDocument document, string directoryPath, bool includeSummary, string summaryName) : base(document.Name, directoryPath, document.DocumentId)
        {
			if (includeSummary && this.IsSummary)
            {
				this.Name = summaryName;
            }

            // Download the document to the temp directory
            using (var stream = envelopesApi.GetDocument(accountId, envelope.EnvelopeId, document.DocumentId))
            {
                using (var fileStream = new FileStream(this.FilePath, FileMode.Create))
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.CopyTo(fileStream);
                    fileStream.Close();
                }
            }
        }
	}
}
