/*
 * The common part of the documents of one envelope: the list of documents, the timer and flag that
 * bound the placeholder search, the upload of the documents' files over the object's files, and
 * the removal of the downloaded files.
 */
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;

namespace DocuSignVaultApp
{
	public class MFDocuSignDocuments : IDisposable
	{
		public List<MFDocuSignDocument> MFDocs { get; private set; } = new List<MFDocuSignDocument>();

		public Timer StopTimer { get; private set; } = new Timer();

		/// <summary>
		/// A field, not a property, because the documents receive it by reference.
		/// </summary>
		public bool SearchShouldStop;

		public MFDocuSignDocuments(string directoryPath)
		{
			Directory.CreateDirectory(directoryPath);
		}

		/// <summary>
		/// Writes each document's file over the object file it was sent from: the file with the same
		/// ID or, with file GUIDs for replication, the file whose GUID the send mapped to that ID.
		/// The summary is written only when summaries are included, over the file titled with the
		/// summary name or as a new file of that title.
		/// </summary>
		public void UploadToMFiles(Vault vault, ObjVer objVer, ObjectFiles objectFiles, Configuration config)
		{
			Dictionary<string, int> sentFileIDs = null;
			if (config.AdvancedConf.DocuSign_Use_File_GUID_For_Replication)
			{
				string mapping = Helper.GetValue(vault.ObjectPropertyOperations.GetProperties(objVer), config.AdvancedPropConf.MF_PD_DocuSign_FilesIDMapping, "");
				if (mapping != "")
				{
					sentFileIDs = JsonConvert.DeserializeObject<Dictionary<string, int>>(mapping);
				}
			}

			foreach (MFDocuSignDocument doc in this.MFDocs)
			{
				if (doc.IsSummary && !config.AdvancedConf.DocuSign_Summary_Include)
					continue;

				ObjectFile target = null;
				foreach (ObjectFile file in objectFiles)
				{
					if (doc.IsSummary ? file.Title == config.AdvancedConf.DocuSign_Summary_Document_Name : SentFileID(file, sentFileIDs) == doc.FileID)
					{
						target = file;
						break;
					}
				}

				if (target != null)
					vault.ObjectFileOperations.UploadFile(target.ID, target.Version, doc.FilePath);
				else if (doc.IsSummary)
					vault.ObjectFileOperations.AddFile(objVer, config.AdvancedConf.DocuSign_Summary_Document_Name, "pdf", doc.FilePath);
				else
					Helper.ReportInfoToEventLog(string.Format("The document \"{0}\" has no matching file in {1}.", doc.Name, Helper.ObjVerToString(objVer)));
			}
		}

		/// <summary>
		/// The file ID the send used for this file, or -1 when the GUID map does not list it.
		/// </summary>
		private static int SentFileID(ObjectFile file, Dictionary<string, int> sentFileIDs)
		{
			if (sentFileIDs == null)
				return file.ID;
			return sentFileIDs.TryGetValue(file.FileGUID, out int sentID) ? sentID : -1;
		}

		public void Dispose()
		{
			this.StopTimer.Dispose();
			foreach (MFDocuSignDocument doc in this.MFDocs)
			{
				if (File.Exists(doc.FilePath))
					File.Delete(doc.FilePath);
			}
		}
	}
}
