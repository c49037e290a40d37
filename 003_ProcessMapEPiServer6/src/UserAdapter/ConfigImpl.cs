using System.Reflection;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Core;
using ProcessMap.Server;

namespace ProcessMap.EPiServer6.UserAdapter
{
    public class ConfigImpl : EPiServerX.Common.UserAdapter.IConfig
    {
        private string _epiVersion;

        public string RootDir()
        {
            // Only the path part of the site URL. EPiStylePath appends to it directly, so it needs
            // to end with a slash.
            return Settings.Instance.SiteUrl.AbsolutePath;
        }

        public int StartPageId()
        {
            return Settings.Instance.PageStartId;
        }

        public string HostUrl()
        {
            return Settings.Instance.SiteUrl.Host;
        }

        public string EditUrl()
        {
            return Settings.Instance.UIUrl + "edit/";
        }
        
        public string AbsoluteEditUrl()
        {
            // Returns the same value as EditUrl. It is absolute only when UIUrl is absolute.
            return Settings.Instance.UIUrl + "edit/";
        }
        
        public void InitSmtpServer()
        {
            // No need to do anything here
        }

        public string Translate(string key, string fallback)
        {
            return LanguageManager.Instance.TranslateFallback(key, fallback);
        }

        public string Translate(string key, string fallback, string language)
        {
            return LanguageManager.Instance.TranslateFallback(key, fallback, language);
        }

        public string EPiVersion()
        {
            // Cached after the first read. If the assembly is not found, it stays null and is
            // looked up again.
            if (_epiVersion == null)
            {
                // The version is taken from the assembly that contains DataFactory.
                var asm = Assembly.GetAssembly(typeof (DataFactory));
                if (asm != null)
                {
                    _epiVersion = asm.GetName().Version.ToString();
                }
            }
            return _epiVersion;
        }

        public string EPiStylePath()
        {
            return RootDir() + "App_Themes/Default/Styles/";
        }

        public void NotifyListeners(int type, int id)
        {
            // Update of PM -> don't care.
            // Publish of PM -> don't care yet, could perhaps pregenerate images, but that could cause problems (i.e. publishing a PM that becomes the master after the fact) or slow things down. 
        }
    }
}
