using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Core;
using System.Xml;

namespace DocuSignVaultApp
{
	public class DocuSignDashboardHelper
	{
		public static DashboardPanel GetAuthenticationPanel(in string errorMessage, CustomDomainCommand authenticationCommand)
		{
			string buttonText = "Reauthenticate";
			string authenticationStatus = "authenticated.";
			string authenticationStyle = "status-ok";

			if (!string.IsNullOrEmpty(errorMessage))
			{
				var errorMessage_readable = DocuSignAuthorization.UserReadableErrorMessage(in errorMessage);
				buttonText = "Authenticate";
				authenticationStatus = $"not authenticated. <br /> {errorMessage_readable}";
				authenticationStyle = "status-error";
			}

			var panel = new DashboardPanel
			{
				Background = PanelBackground.Neutral,
				Title = "Authentication",
				InnerContent = new DashboardCustomContent(new XmlContentGenerator(xml =>
				{
					XmlDocumentFragment result = xml.CreateDocumentFragment();

					var statusElement = xml.CreateElement("p");
					statusElement.InnerXml = $"The integration user is <span class='{authenticationStyle}'>{authenticationStatus}</span>";
					result.AppendChild(statusElement);

					var connectLink = new DashboardDomainCommand()
					{
						DomainCommandID = authenticationCommand.ID
					};
					connectLink.Attributes["style"] = "margin-left: 0px;";

					connectLink.Title = buttonText;

					result.AppendChild(connectLink.Generate(xml));
					return result;
				}))
			};
			return panel;
		}
	}
}
