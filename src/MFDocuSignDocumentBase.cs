/*
 * The common part of a document on its way to or from DocuSign: its display name, the file of its
 * own under the scratch directory, and the vault file ID that served as its DocuSign document ID.
 * DocuSign names the envelope's summary document "certificate".
 */
using System;
using System.IO;

namespace DocuSignVaultApp
{
	public class MFDocuSignDocument
	{
		public const string SummaryDocumentId = "certificate";

		public string Name { get; protected set; }

		public string FilePath { get; private set; }

		/// <summary>
		/// -1 for a document whose DocuSign ID is not a vault file ID, such as the summary.
		/// </summary>
		public int FileID { get; private set; }

		public bool IsSummary { get; private set; }

		public MFDocuSignDocument(string name, string directoryPath, string documentId)
		{
			this.Name = name;
			this.FilePath = Path.Combine(directoryPath, Guid.NewGuid().ToString("N") + Path.GetExtension(name));
			this.FileID = int.TryParse(documentId, out int fileId) ? fileId : -1;
			this.IsSummary = documentId == SummaryDocumentId;
		}
	}
}
