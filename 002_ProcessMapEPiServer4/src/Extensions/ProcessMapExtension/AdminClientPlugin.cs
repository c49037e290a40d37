/*
 * Registers an empty marker class through EPiServer's GuiPlugIn attribute, so a ProcessMap entry
 * appears in the admin menu and action window and opens the admin client page.
 */
using EPiServer.PlugIn;
using EPiServer.Core;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;

namespace ProcessMap.EPiServer4.Extensions.ProcessMapExtension
{
    [GuiPlugIn(
        Area = PlugInArea.AdminMenu | PlugInArea.ActionWindow,
        DisplayName = "ProcessMap",
        Description = "Administers settings for ProcessMap",
        Url = "~/Extensions/ProcessMapExtension/Client/OpenAdminClient.aspx")]
    public class AdminClientPlugin
    { }
}
