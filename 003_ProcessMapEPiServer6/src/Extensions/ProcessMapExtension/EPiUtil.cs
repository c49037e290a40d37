/*
 * Compares the process map file paths and virtual directories held by the base class with the
 * values set in web.config, and wraps CMS translation. CheckFilePaths tests them in a fixed order:
 * the XML data, pending and published paths, then the pending and published virtual directories.
 * It returns the translated message for the first mismatch, or "" when all match. A setting left
 * empty in web.config is not compared.
 */
using System;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Core;
using log4net;
using EPiServer.DataAbstraction;

namespace ProcessMap.EPiServer6.Extensions.ProcessMapExtension
{
    public class EPiUtil : EPiServerX.Common.Extensions.ProcessMapExtension.BaseEPiUtil
    {
        public static string CheckFilePaths()
        {
            #region PV filepaths

            if (!String.IsNullOrEmpty(WebConfigXMLDataPath) && (XMLDataPath != WebConfigXMLDataPath))
                return Translate("/ProcessMapExtension/Edit/ErrorMessageXMLDataPath");

            if (!String.IsNullOrEmpty(WebConfigPendingPath) && (PendingPath != WebConfigPendingPath))
                return Translate("/ProcessMapExtension/Edit/ErrorMessagePendingPath");

            if (!String.IsNullOrEmpty(WebConfigPublishedPath) && (PublishedPath != WebConfigPublishedPath))
                return Translate("/ProcessMapExtension/Edit/ErrorMessagePublishedPath");

            #endregion

            #region virtualpath

            if (!String.IsNullOrEmpty(WebConfigPendingVirtualDir) &&
                (PendingVirtualDir != WebConfigPendingVirtualDir))
                return Translate("/ProcessMapExtension/Edit/ErrorMessagePendingVirtualDirPath");

            if (!String.IsNullOrEmpty(WebConfigPublishedVirtualDir) &&
                (PublishedVirtualDir != WebConfigPublishedVirtualDir))
                return Translate("/ProcessMapExtension/Edit/ErrorMessagePublishedVirtualDirPath");

            #endregion

            return "";
        }

        /// <summary>
        /// Returns defaultValue when the key has no translation.
        /// </summary>
        public static string Translate(string key, string defaultValue)
        {
            return LanguageManager.Instance.TranslateFallback(key, defaultValue);
        }

        public static string Translate(string key)
        {
            return LanguageManager.Instance.Translate(key);
        }
    }
}
