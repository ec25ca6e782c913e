using DocuSign.eSign.Api;
using DocuSign.eSign.Model;
using MFilesAPI;
using System;
using System.IO;

namespace DocuSignVaultApp
{
	public class MFDocuSignDocumentOutgoing : MFDocuSignDocument
	{
		public MFDocuSignDocumentTags DocumentTags { get; private set; }

		public bool UpdateRequired { get; private set; }

		/// <summary>
		/// The display name joins title and extension with a dot, and the vault file ID becomes the
		/// DocuSign document ID.
		/// </summary>
		public MFDocuSignDocumentOutgoing(Vault vault, MFDocuSignObjectFile objFile, string directoryPath, ref bool stop) : base(objFile.Title + "." + objFile.Extension, directoryPath, objFile.ID.ToString())
		{
			this.UpdateRequired = false;
            // Download the full file
            vault.ObjectFileOperations.DownloadFile(this.FileID, objFile.Version, this.FilePath);

            // Find the tabs in the document
            this.DocumentTags = new MFDocuSignDocumentTags(this.FilePath, this.FileID.ToString(), this.Name, ref stop);
        }

        /// <summary>
        /// Records whether hiding changed anything, so callers can tell if the file needs updating.
        /// </summary>
        public bool HidePlaceHolders()
		{
			this.UpdateRequired = this.DocumentTags.Hide();
			return this.UpdateRequired;
        }

		public Document ToDocuSignDocument()
		{
            // Reads the file when called, so calling it after HidePlaceHolders sends whatever is
            // on disk at that point.
            var bytes = File.ReadAllBytes(this.FilePath);
            // Create a DocuSign document object from the downloaded file
            return new Document
            {
                DocumentBase64 = Convert.ToBase64String(bytes),
                Name = this.Name,
                DocumentId = this.FileID.ToString()
            };
        }
	}
}
