/*
 * Wraps one signing document as a file on disk. The incoming class downloads an envelope document
 * from DocuSign. The outgoing class downloads a vault file version and scans it for placeholder
 * tags; it can then hide those tags and convert the file to a Base64 DocuSign document.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;
using MFiles.VAF.Core;
using MFilesAPI;


namespace DocuSignVaultApp
{
	public class MFDocuSignDocumentIncoming : MFDocuSignDocument
	{
		public MFDocuSignDocumentIncoming(
			DocuSign.eSign.Api.EnvelopesApi envelopesApi,
            DocuSign.eSign.Model.Envelope envelope, 
			string accountId, 
			DocuSign.eSign.Model.EnvelopeDocument document,
			string directoryPath,
			bool includeSummary,
			string summaryName
			) : base(document.Name, directoryPath, document.DocumentId)
		{
			// The summary rename happens before the download, and only when the summary is to be
			// included.
			if (includeSummary && this.IsSummary)
				this.Name = summaryName;
			using (MemoryStream docStream = (MemoryStream)envelopesApi.GetDocument(accountId, envelope.EnvelopeId, document.DocumentId))
			{
				using (FileStream fileStream = new FileStream(this.FilePath, FileMode.Create))
				{
					// Rewinds the stream so the copy starts at its first byte whatever its
					// position; FileMode.Create overwrites any earlier file.
					docStream.Seek(0, SeekOrigin.Begin);
					docStream.CopyTo(fileStream);
					fileStream.Close();
				}
			}
		}
	}

	public class MFDocuSignDocumentOutgoing : MFDocuSignDocument
    {

        public MFDocuSignDocumentOutgoing(
			MFilesAPI.Vault vault,
			MFDocuSignObjectFile objFile,
			string directoryPath,
			ref bool stop
		) : base($"{objFile.Title}.{objFile.Extension}", directoryPath, objFile.ID.ToString())
		{
			this.UpdateRequired = false;
			vault.ObjectFileOperations.DownloadFile(this.FileID, objFile.Version, this.FilePath);
			// Passing stop by reference lets a flag set elsewhere during the scan end the tag
			// search.
			this.DocumentTags = new MFDocuSignDocumentTags(this.FilePath, this.FileID.ToString(), this.Name, ref stop);
		}
		public MFDocuSignDocumentTags DocumentTags { get; private set; }

		public bool UpdateRequired { get; private set; }

		public bool HidePlaceHolders()
        {
			this.UpdateRequired = this.DocumentTags.Hide();
            return this.UpdateRequired;
        }

        public DocuSign.eSign.Model.Document ToDocuSignDocument()
        {
			// Reads the whole file from disk at call time, so changes made to it earlier are
			// included.
			byte[] file_bytes = File.ReadAllBytes(this.FilePath);
			return new DocuSign.eSign.Model.Document
			{
				DocumentBase64 = Convert.ToBase64String(file_bytes),
				Name = this.Name,
				DocumentId = this.FileID.ToString()
			};
		}
	}
}
