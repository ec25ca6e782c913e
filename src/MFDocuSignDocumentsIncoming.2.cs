using DocuSign.eSign.Api;
using DocuSign.eSign.Model;
using MFilesAPI;

namespace DocuSignVaultApp
{
}
