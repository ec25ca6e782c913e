/*
 * The stored range of object IDs that have been sent for signing, kept in the vault's named-value
 * storage so that the background search can look through ID segments instead of the whole vault.
 * Until the first send both ends are -1. The time of the last segmented search is kept as text.
 */
using MFilesAPI;

namespace DocuSignVaultApp
{
	public class MFObjectIDRange
	{
		public class StoredRange
		{
			public int DocuSign_Object_Min_Value { get; set; } = -1;
			public int DocuSign_Object_Max_Value { get; set; } = -1;
			/// <summary>
			/// The size of one searched ID segment; it divides IDs, so it is kept positive.
			/// </summary>
			public int DocuSign_Object_Search_Range { get; set; } = 1000;
			public string DocuSign_Object_Search_Time { get; set; } = "";
		}

		public MFNamedValues NamedValues { get; private set; }

		public StoredRange ObjectRange { get; private set; }

		public MFObjectIDRange(Vault vault)
		{
			this.NamedValues = new MFNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "DocuSignVaultApp", "ObjectIDRange");
			this.ObjectRange = this.NamedValues.Load<StoredRange>(vault);
			if (this.ObjectRange.DocuSign_Object_Search_Range <= 0)
			{
				this.ObjectRange.DocuSign_Object_Search_Range = new StoredRange().DocuSign_Object_Search_Range;
			}
		}
	}
}
