/*
 * Registers the ProcessMap admin client page with the CMS through the plug-in attribute alone, so
 * that it appears in the admin menu and the action window; the class itself has no behaviour.
 */
using EPiServer.PlugIn;
using System.Web.UI;
using EPiServer.Core;

namespace ProcessMap.EPiServer6.Extensions.ProcessMapExtension
{
    [GuiPlugIn(DisplayName = "ProcessMap", Description = "Administers settings for ProcessMap", Url = "~/Extensions/ProcessMapExtension/Client/OpenAdminClient.aspx", Area = PlugInArea.AdminMenu | PlugInArea.ActionWindow)] 
    public class AdminClientPlugin
    {
        #region Constructors
        
        /// <summary>
        /// Initializes a new instance of the AdminClientPlugin class.
        /// </summary>
        public AdminClientPlugin()
        {
        }

        #endregion
    }
}
