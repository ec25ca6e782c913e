using MFiles.VAF;
using MFiles.VAF.Configuration;
using System.IO;
using System.Reflection;
using System.Text;

namespace DocuSignVaultApp
{
    public class MFDocuSignLicenseManager : LicenseManagerBase<DocuSignLicense>
    {
        public MFDocuSignLicenseManager()
        {
			// The decoder is assigned to Decoder before its keys are set, and both keys are then
			// filled in on that same object.
			LicenseDecoder license = new LicenseDecoder(LicenseDecoder.EncMode.DecodeAndPublicKey);
			Decoder = license;

			// GetManifestResourceStream returns null when the name does not match the embedded
			// resource exactly, so renaming the namespace or file makes construction fail.
			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DocuSignVaultApp.Properties.MFilesDSMainLicensePublic.xml"))
			using (StreamReader reader = new StreamReader(stream))
				license.MainKey = reader.ReadToEnd();

			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DocuSignVaultApp.Properties.MFilesDS2ndLicensePrivate.xml"))
			using (StreamReader reader = new StreamReader(stream))
				license.AltKey = reader.ReadToEnd();
		}

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The base text comes first and the notice follows it.
            sb.AppendLine(base.ToString());

            sb.AppendLine("Example Vendor Ltd Phone: +1 555 0100 Internet: http://www.vendor.example/" +
				"Copyright © Example Vendor Ltd. All rights reserved. All product and company names and logos shown in this product are trademarks or registered trademarks of their respective owners.");
            return sb.ToString();
        }
    }
}
