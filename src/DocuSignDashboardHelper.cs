using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Domain.ConfigurationStorage;
using MFiles.VAF.Configuration.JsonEditor;
using System.Web;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using Aspose.Pdf;
using MFiles.VAF.Configuration.Domain.Dashboards;

namespace DocuSignVaultApp
{
}
