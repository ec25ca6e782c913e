/*
 * A copy of the facts of one object file that a send needs. The version can be changed, so a file
 * whose content did not change since the previous object version is sent as that file version.
 */
using MFilesAPI;
using System;

namespace DocuSignVaultApp
{
	public class MFDocuSignObjectFile
	{
		public string Title { get; private set; }
		public string Extension { get; private set; }
		public int ID { get; private set; }
		public int Version { get; set; }
		public string FileGUID { get; private set; }
		public DateTime ChangeTimeUtc { get; private set; }
		public long LogicalSize { get; private set; }
		public string NameForFileSystem { get; private set; }

		public MFDocuSignObjectFile(ObjectFile objectFile)
		{
			this.Title = objectFile.Title;
			this.Extension = objectFile.Extension;
			this.ID = objectFile.ID;
			this.Version = objectFile.Version;
			this.FileGUID = objectFile.FileGUID;
			this.ChangeTimeUtc = objectFile.ChangeTimeUtc;
			this.LogicalSize = objectFile.LogicalSize;
			this.NameForFileSystem = objectFile.GetNameForFileSystem();
		}
	}
}
