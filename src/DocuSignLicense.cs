/*
 * Formats the installed licence as readable text. With no licence it shows only a notice.
 * Otherwise it lists the description, the holder, errors, infos, expiry dates, the required server
 * serial number, the vault count and the user limits, with blank lines between the groups.
 */
using MFiles.VAF.Common.Licensing;
using MFiles.VAF.Configuration;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace DocuSignVaultApp
{
	[DataContract]
	public class DocuSignLicense : MFiles.VAF.Configuration.LicenseContentBase
	{
		public override string ToString()
		{
			var sb = new StringBuilder();

			if (this.IsEmpty)
			{
				sb.AppendLine("License is required but not installed.");
			}
			else
			{
				if (!string.IsNullOrWhiteSpace(this.Description))
				{
					sb.AppendLine(this.Description);
				}
				if (!string.IsNullOrWhiteSpace(this.LicensedTo))
				{
					// A non-breaking space joins the label to the name so the two stay on one
					// line.
					sb.AppendLine($"Licensed to:\u00A0{this.LicensedTo}");
				}

				sb.AppendLine();

				// Errors and infos each form their own block, and each block is followed by a
				// blank line only when it is present.
				if (this.Errors.Any())
				{
					this.Errors.ForEach(e => sb.AppendLine(e));
					sb.AppendLine();
				}

				if (this.Infos.Any())
				{
					this.Infos.ForEach(i => sb.AppendLine(i));
					sb.AppendLine();
				}

				// An expiry year of 9999 is shown as never expiring. The maintenance line is left
				// out in that case and also when there is no date text.
				sb.AppendLine($"License expires: {(this.licenseExpireDateTime.Year == 9999 ? "License does not expire." : LicenseExpireDate)}");
				if (this.maintenanceExpireDateTime.Year != 9999 && !string.IsNullOrWhiteSpace(this.MaintenanceExpireDate))
				{
					sb.AppendLine($"Maintenance subscription expires: {this.MaintenanceExpireDate}");
				}

				// An empty serial number is shown as accepting any serial number.
				sb.AppendLine();
				// Serial number
				sb.AppendLine($"Required M-Files server serial number: {(!string.IsNullOrWhiteSpace(MFilesSerialNumber) ? MFilesSerialNumber : "Any serial number.")}");

				sb.AppendLine();
				// Only the number of listed vaults is shown, not their names.
				if (this.Vaults != null && this.Vaults.Any())
				{
					sb.AppendLine($"Valid for {this.Vaults.Count} identified vault(s).");
				}

				sb.AppendLine();
				// A limit of -1 or lower leaves its line out, so a limit of 0 is still printed.
				if (this.NamedUsers > -1)
				{
					sb.AppendLine($"Maximum number of named user licenses: {this.NamedUsers}");
				}
				if (this.ConcurrentUsers > -1)
				{
					sb.AppendLine($"Maximum number of concurrent licenses: {this.ConcurrentUsers}");
				}
				if (this.ReadOnlyUsers > -1)
				{
					sb.AppendLine($"Maximum number of read-only licenses: {this.ReadOnlyUsers}");
				}
			}
			return sb.ToString();
        }
	}
}
