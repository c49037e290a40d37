using System.Configuration;

namespace ProcessMap.Server.Configuration
{
    /// <summary>
    /// The web.config section "processMap" with all ProcessMap settings:
    /// <c>&lt;processMap dataServiceFactory="Ns.DataServiceFactory, Assembly" config="Ns.ConfigImpl, Assembly"&gt;
    /// &lt;appSettings&gt;&lt;add key="TemplateFolder" value="…"/&gt;&lt;/appSettings&gt;&lt;/processMap&gt;</c>,
    /// declared as <c>&lt;section name="processMap" type="ProcessMap.Server.Configuration.ProcessMapConfigurationSection, ProcessMap.Server"/&gt;</c>.
    /// </summary>
    public class ProcessMapConfigurationSection : ConfigurationSection
    {
        public const string SectionName = "processMap";

        /// <summary>
        /// The configured section, or an empty one when web.config has none.
        /// </summary>
        public static ProcessMapConfigurationSection Instance
        {
            get { return ConfigurationManager.GetSection(SectionName) as ProcessMapConfigurationSection ?? new ProcessMapConfigurationSection(); }
        }

        /// <summary>
        /// Type name of the plug-in's IServerDataServiceFactory.
        /// </summary>
        [ConfigurationProperty("dataServiceFactory")]
        public string DataServiceFactory
        {
            get { return (string)this["dataServiceFactory"]; }
        }

        /// <summary>
        /// Type name of the plug-in's IConfig.
        /// </summary>
        [ConfigurationProperty("config")]
        public string Config
        {
            get { return (string)this["config"]; }
        }

        [ConfigurationProperty("appSettings")]
        public KeyValueConfigurationCollection AppSettings
        {
            get { return (KeyValueConfigurationCollection)this["appSettings"]; }
        }
    }
}
