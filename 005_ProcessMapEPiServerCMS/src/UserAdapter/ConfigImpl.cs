/*
 * Implements IConfig over EPiServer settings and the language manager: paths, start page, host,
 * translations and the EPiServer version. The SMTP and listener hooks are deliberately empty.
 */
using System;
using System.Reflection;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Core;
using ProcessMap.EPiServerX.Common.UserAdapter;

namespace ProcessMap.EPiServerCMS.UserAdapter
{
	public class ConfigImpl : IConfig
	{
		private string _epiVersion;

		public string RootDir()
		{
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

		/// <summary>
		/// Returns the same value as EditUrl, which is the UI URL followed by "edit/".
		/// </summary>
		public string AbsoluteEditUrl()
		{
			return Settings.Instance.UIUrl + "edit/";
		}

		public void InitSmtpServer()
		{
		}

		public string Translate(string key, string fallback)
		{
			return LanguageManager.Instance.TranslateFallback(key, fallback);
		}

		public string Translate(string key, string fallback, string language)
		{
			return LanguageManager.Instance.TranslateFallback(key, fallback, language);
		}

		/// <summary>
		/// Caches the EPiServer assembly version string after the first successful read. If no
		/// assembly is found, the result stays null and the lookup is tried again on the next call.
		/// </summary>
		public string EPiVersion()
		{
			if (_epiVersion == null)
			{
				var assembly = Assembly.GetAssembly(typeof(DataFactory));
				if (assembly != null)
				{
					_epiVersion = assembly.GetName().Version.ToString();
				}
			}
			return _epiVersion;
		}

		public string EPiStylePath()
		{
			// Appends to the site's URL path, for example "/" + "App_Themes/Default/Styles/" gives
			// "/App_Themes/Default/Styles/".
			return RootDir() + "App_Themes/Default/Styles/";
		}

		public void NotifyListeners(int type, int id)
		{
		}
	}
}
