/*
 * Registers an empty class as an EPiServer GUI plug-in whose only job is to open the ProcessMap
 * admin client page from the action window and the admin menu.
 */
using EPiServer.PlugIn;

namespace ProcessMap.EPiServerCMS.Extensions.ProcessMapExtension
{
	[GuiPlugIn(DisplayName = "ProcessMap", Description = "Administers settings for ProcessMap", Area = PlugInArea.ActionWindow | PlugInArea.AdminMenu, Url = "~/Extensions/ProcessMapExtension/Client/OpenAdminClient.aspx")]
	public class AdminClientPlugin
	{
	}
}
