/*
 * Adds EPiServer helpers to BaseEPiUtil: a check that the active data paths match their WebConfig
 * counterparts, and two wrappers over EPiServer's language translation.
 */
using System;
using EPiServer;

namespace ProcessMap.EPiServer4.Extensions.ProcessMapExtension
{
    public class EPiUtil : ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension.BaseEPiUtil
    {
        public static string CheckFilePaths()
        {
            // Checks five pairs in order and returns the translated message for the first mismatch
            // only, or "" when all agree. A null or empty WebConfig value skips its pair, so an
            // unset WebConfigPendingPath never reports an error.
            if (!string.IsNullOrEmpty(WebConfigXMLDataPath) && XMLDataPath != WebConfigXMLDataPath)
            {
                return Translate("/ProcessMapExtension/Edit/ErrorMessageXMLDataPath");
            }

            if (!string.IsNullOrEmpty(WebConfigPendingPath) && PendingPath != WebConfigPendingPath)
            {
                return Translate("/ProcessMapExtension/Edit/ErrorMessagePendingPath");
            }

            if (!string.IsNullOrEmpty(WebConfigPublishedPath) && PublishedPath != WebConfigPublishedPath)
            {
                return Translate("/ProcessMapExtension/Edit/ErrorMessagePublishedPath");
            }

            if (!string.IsNullOrEmpty(WebConfigPendingVirtualDir) && PendingVirtualDir != WebConfigPendingVirtualDir)
            {
                return Translate("/ProcessMapExtension/Edit/ErrorMessagePendingVirtualDirPath");
            }

            if (!string.IsNullOrEmpty(WebConfigPublishedVirtualDir) && PublishedVirtualDir != WebConfigPublishedVirtualDir)
            {
                return Translate("/ProcessMapExtension/Edit/ErrorMessagePublishedVirtualDirPath");
            }

            return "";
        }

        public static String Translate(String key, String defaultValue)
        {
            // Passes defaultValue along to EPLang.TranslateFallback, unlike the one-argument
            // overload below.
            return EPiServer.Global.EPLang.TranslateFallback(key, defaultValue);
        }

        public static String Translate(String key)
        {
            return EPiServer.Global.EPLang.Translate(key);
        }
    }
}
