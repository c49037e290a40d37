/*
 * Registers a ProcessMap entry in the edit panel and admin menu that opens the admin client page;
 * the class holds no logic.
 */
using EPiServer.PlugIn;

namespace ProcessMap.EPiServer7.Plugins.ProcessMap
{
    [GuiPlugInAttribute(
         Area = PlugInArea.EditPanel | PlugInArea.AdminMenu,
         DisplayName = "ProcessMap",
         Description = "Administers settings for ProcessMap",
         Url = "~/Plugins/ProcessMap/Client/OpenAdminClient.aspx")]
  
    public class AdminClientPlugin
    {
        public AdminClientPlugin()
        {
            
        }

    }
}
