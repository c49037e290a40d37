using EPiServer.Framework.Localization;
using ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;

namespace ProcessMap.EPiServer7.Common.Plugins.ProcessMap
{
    /// <summary>
    /// Paths and texts of the EPiServer 7 plug-in, whose folder is Plugins/ProcessMap/.
    /// </summary>
    public class EPiUtil : BaseEPiUtil
    {
        static EPiUtil()
        {
            BaseEPiUtil.ProcessMapExtensionVirtualDir = "~/Plugins/ProcessMap/";
        }

        /// <summary>
        /// The plug-in's folder, ApplicationVirtualDir + "Plugins/ProcessMap/" (the folder of BaseEPiUtil's paths as well).
        /// </summary>
        public new static string ProcessMapExtensionVirtualDir
        {
            get { return BaseEPiUtil.ProcessMapExtensionVirtualDir; }
        }

        public static string Translate(string key)
        {
            return LocalizationService.Current.GetString(key);
        }
    }
}
