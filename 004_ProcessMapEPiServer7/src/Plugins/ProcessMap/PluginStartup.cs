/*
 * An HTTP module whose Init and Dispose both do nothing, so registering it has no effect.
 */
using System.Web;

namespace ProcessMap.EPiServer7.Plugins.ProcessMap
{
    [System.Obsolete("This handler is not used anymore. Configuration can be safely removed from web.config")]
    public class PluginStartup : IHttpModule
    {
        public void Init(HttpApplication objApp) {}

        public void Dispose() { }
    }
}
