/*
 * Adds two things to the shared BaseEPiUtil for CMS 5: a check that the folders set in web.config
 * are the ones in use, and translation through the CMS 5 LanguageManager.
 */
using EPiServer.Core;

namespace ProcessMap.EPiServerCMS.Extensions.ProcessMapExtension
{
	public class EPiUtil : EPiServerX.Common.Extensions.ProcessMapExtension.BaseEPiUtil
	{
		/// <summary>
		/// "" when every folder set in web.config is the one in use, else the translated error of the first that is not.
		/// </summary>
		public static string CheckFilePaths()
		{
			// Each check applies only when web.config sets that value. They run in the order data,
			// pending, published, pending virtual folder, published virtual folder, so only the
			// first mismatch is reported.
			if (!string.IsNullOrEmpty(WebConfigXMLDataPath) && XMLDataPath != WebConfigXMLDataPath)
				return Translate("/ProcessMapExtension/Edit/ErrorMessageXMLDataPath");
			if (!string.IsNullOrEmpty(WebConfigPendingPath) && PendingPath != WebConfigPendingPath)
				return Translate("/ProcessMapExtension/Edit/ErrorMessagePendingPath");
			if (!string.IsNullOrEmpty(WebConfigPublishedPath) && PublishedPath != WebConfigPublishedPath)
				return Translate("/ProcessMapExtension/Edit/ErrorMessagePublishedPath");
			if (!string.IsNullOrEmpty(WebConfigPendingVirtualDir) && PendingVirtualDir != WebConfigPendingVirtualDir)
				return Translate("/ProcessMapExtension/Edit/ErrorMessagePendingVirtualDirPath");
			if (!string.IsNullOrEmpty(WebConfigPublishedVirtualDir) && PublishedVirtualDir != WebConfigPublishedVirtualDir)
				return Translate("/ProcessMapExtension/Edit/ErrorMessagePublishedVirtualDirPath");
			return "";
		}

		public static string Translate(string key, string defaultValue)
		{
			// Gives defaultValue when the key has no translation.
			return LanguageManager.Instance.TranslateFallback(key, defaultValue);
		}

		public static string Translate(string key)
		{
			// No fallback text is given here, so a missing key yields LanguageManager's own
			// result.
			return LanguageManager.Instance.Translate(key);
		}
	}
}
