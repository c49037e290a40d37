/*
 * Answers the server's questions about the EPiServer 7 site from EPiServer's Settings and
 * LocalizationService: root path, start page, host, edit URL, translations and EPiServer version.
 */
using System.Globalization;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Framework.Localization;
using ProcessMap.EPiServerX.Common.UserAdapter;

namespace ProcessMap.EPiServer7.Common.Config
{
    /// <summary>
    /// What the server knows of the EPiServer 7 site (the processMap section's config attribute names this class).
    /// </summary>
    public class ConfigImpl : IConfig
    {
        public string RootDir() => Settings.Instance.SiteUrl.AbsolutePath;

        public int StartPageId() => Settings.Instance.PageStartId;

        public string HostUrl() => Settings.Instance.SiteUrl.Host;

        public string EditUrl() => Settings.Instance.UIUrl + "edit/";

        /// <summary>
        /// The same relative value as EditUrl.
        /// </summary>
        public string AbsoluteEditUrl() => EditUrl();

        /// <summary>
        /// Nothing is set up here.
        /// </summary>
        public void InitSmtpServer()
        {
        }

        public string Translate(string key, string fallback) => LocalizationService.Current.GetString(key, fallback);

        /// <summary>
        /// language must be a culture name, or GetCultureInfo throws.
        /// </summary>
        public string Translate(string key, string fallback, string language) => LocalizationService.Current.GetStringByCulture(key, fallback, CultureInfo.GetCultureInfo(language));

        /// <summary>
        /// The version of the assembly holding DataFactory.
        /// </summary>
        public string EPiVersion() => typeof(DataFactory).Assembly.GetName().Version.ToString();

        /// <summary>
        /// For example, root "/" gives "/App_Themes/Default/Styles/".
        /// </summary>
        public string EPiStylePath() => RootDir() + "App_Themes/Default/Styles/";

        public void NotifyListeners(int type, int id)
        {
        }
    }
}
