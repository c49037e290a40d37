/*
 * REST store that starts editing a process map and answers with the editor URL. A GET copies an
 * existing XML file from the data directory into a new map, or starts an empty map. It then
 * renames the new file with a temp prefix and builds the URL from the page context and the current
 * UI culture.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Mvc;
using EPiServer.Shell.Services.Rest;
using ProcessMap.EPiServer7.Common.Core;
using ProcessMap.EpiserverX.Common.Property;
using System.Web.Caching;
using System.Globalization;
using ProcessMapEditor.Data;

namespace ProcessMap.EPiServer7.Stores
{
    [RestStore("processmapdataservicestore")]
    public class ProcessMapDataServiceStore : RestControllerBase
    {
        private const string TempFilePrefix = "temp__";

        [HttpGet]
        public RestResult Get(string oldIdentifier, int pageId, int parentPageId, int folderId, int vertLine, int horizLine)
        {
            var directory = new DirectoryInfo(DataService.Instance.ProcessMapXmlDataPath);
            var fi = new FileInfo(directory.FullName + "\\" + oldIdentifier);
            string identifier;
            // Only a file that exists and resolves under the data directory is copied; any other
            // identifier gives an empty map.
            if(fi.Exists && IsInsideDirectory(directory, fi))
            {
                var reader = fi.OpenText();
                identifier = DataService.Instance.SaveProcessMap(null, reader.ReadToEnd());
                reader.Close();
            }
            else
            {
                identifier = DataService.Instance.SaveProcessMap(null, "");
            }
            var moveFi = new FileInfo(directory.FullName + "\\" + identifier);
            // The assignment inside the call changes identifier to the prefixed name, so the URL
            // points at the temp file.
            moveFi.MoveTo(directory.FullName + "\\" + (identifier = TempFilePrefix + identifier));
            string language = CultureInfo.CurrentUICulture.TextInfo.CultureName;
            string redirectUrl = PropertyProcessMapControlUtil.CreateProcessMapEditorUrl(pageId, parentPageId, folderId,
                identifier, vertLine, horizLine, language);

            return Rest(redirectUrl);
        }

        private static bool IsInsideDirectory(DirectoryInfo directory, FileInfo file)
        {
            // The appended separator keeps a sibling folder such as "data2" from matching "data";
            // case is ignored.
            string basePath = directory.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return file.FullName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
