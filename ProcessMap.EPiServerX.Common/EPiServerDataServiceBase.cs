using System;
using System.IO;
using System.Text;
using log4net;
using ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;
using ProcessMap.Server;
using ProcessMap.Server.Common;
using ProcessMapEditor.Data.V3;

namespace ProcessMap.EpiserverX.Common
{
    /// <summary>
    /// Base of the plug-ins' data services: maps are files in ProcessMapXmlDataPath, rendered into
    /// the pending and published image folders.
    /// </summary>
    public abstract class EPiServerDataServiceBase : IServerDataService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(EPiServerDataServiceBase));

        /// <summary>
        /// The physical folder of the map XML files (BaseEPiUtil.XMLDataPath).
        /// </summary>
        public string ProcessMapXmlDataPath
        {
            get { return BaseEPiUtil.XMLDataPath; }
        }

        public abstract string ProcessMapBasePath { get; }

        public abstract ProcessMapPage[] GetPageCollection();

        public abstract string[] GetAllLanguages();

        public virtual string LoadProcessMap(string identifier)
        {
            string result = null;

            DirectoryInfo pmDirInfo = new DirectoryInfo(ProcessMapXmlDataPath);
            FileInfo fileInfo = new FileInfo(pmDirInfo.FullName + "/" + ParseFilename(identifier));
            if (fileInfo.DirectoryName == pmDirInfo.FullName && fileInfo.Exists)
            {
                StreamReader reader = fileInfo.OpenText();
                result = reader.ReadToEnd();
                reader.Close();
            }

            return result;
        }

        public virtual string SaveProcessMap(string identifier, string xmlDefinition)
        {
            DirectoryInfo pmDirInfo = new DirectoryInfo(ProcessMapXmlDataPath);
            if (!pmDirInfo.Exists)
            {
                pmDirInfo.Create();
            }

            // Sanitize identify
            identifier = ParseFilename(identifier);

            // If the file in question is not an XML file, or it doesn't exist then a Guid to be inserted.
            if (identifier == null || !identifier.EndsWith(".xml"))
            {
                identifier = Guid.NewGuid() + ".xml";
                FileInfo fileInfo = new FileInfo(pmDirInfo.FullName + "/" + identifier);
                
                // Verify this file doesn't already exist, if it does, we'll need to create a new guid and try again.
                if (fileInfo.DirectoryName != pmDirInfo.FullName || fileInfo.Exists)
                    return SaveProcessMap(null, xmlDefinition);
            }

            // Identifier received or generated are fine and we can save the file to the system.
            FileInfo fileInfo2 = new FileInfo(pmDirInfo.FullName + "/" + identifier);
            if (fileInfo2.Exists)
            {
                fileInfo2.Delete();
            }

            StreamWriter writer = new StreamWriter(fileInfo2.Open(FileMode.Create, FileAccess.Write, FileShare.None), Encoding.UTF8);
            writer.Write(xmlDefinition);
            writer.Close();

            return identifier;
        }

        public virtual ProcessMapImageData GetProcessMapImageData(string identifier)
        {
            identifier = ParseFilename(identifier).Trim();
            // Sometimes, we receive endless filename, don't know if it's realted to proxies or anything. Let's cut any directory information for now
            var lastIndexOf = identifier.LastIndexOf("/");
            if (lastIndexOf >= 0)
            {
                identifier = identifier.Substring(lastIndexOf + 1);
            }
            var pendingPath = EPiServerX.Common.Extensions.ProcessMapExtension.BaseEPiUtil.PendingPath;
            var pendingVirtualDir = EPiServerX.Common.Extensions.ProcessMapExtension.BaseEPiUtil.PendingVirtualDir;
            var publishedPath = EPiServerX.Common.Extensions.ProcessMapExtension.BaseEPiUtil.PublishedPath;
            var publishedVirtualDir = EPiServerX.Common.Extensions.ProcessMapExtension.BaseEPiUtil.PublishedVirtualDir;
            string path;
            string virtualDir;
            if (identifier.StartsWith("pending__"))
            {
                path = pendingPath;
                virtualDir = pendingVirtualDir;
                identifier = identifier.Replace("pending__", "");
            }
            else if (identifier.StartsWith("published__"))
            {
                path = publishedPath;
                virtualDir = publishedVirtualDir;
                identifier = identifier.Replace("published__", "");
            }
            else
            {
                // no override, assume view of published
                path = publishedPath;
                virtualDir = publishedVirtualDir;
            }
            if (!identifier.EndsWith(".xml"))
            {
                return null;
            }
            var baseFilename = identifier.Substring(0, identifier.IndexOf(".xml"));
            var htmlFilename = baseFilename + ".html";
            var html = new FileInfo(path + "/" + htmlFilename);

            var pngFilename = baseFilename + ".png";
            var png = new FileInfo(path + "/" + pngFilename);
            ProcessMapImageData data;
            var pmXml = LoadProcessMap(identifier);

            if (string.IsNullOrEmpty(pmXml))
            {
                return null;
            }

            string mapHtml;

            if (!html.Exists || !png.Exists)
            {
                data = ServerDataFactory.Instance.CreateProcessMapImageData(pmXml);

                DirectoryInfo pmDirInfo = new DirectoryInfo(path);
                if (!pmDirInfo.Exists)
                {
                    pmDirInfo.Create();
                }

                if (data.Data != null)
                {
                    using (FileStream img = File.Create(path + "/" + pngFilename))
                    using (BinaryWriter imgBinary = new BinaryWriter(img))
                    {
                        imgBinary.Write(data.Data);
                        imgBinary.Flush();
                    }
                }
                else
                {
                    Log.Error("ProcessMapImageData.Data is null. Data couldn't be created");
                }

                using (FileStream file = File.Create(path + "/" + htmlFilename))
                using (StreamWriter html1 = new StreamWriter(file))
                {
                    html1.Write(data.Html);
                    html1.Flush();
                }

                mapHtml = data.Html;
            }
            else
            {
                // Non-static Html file content
                data = new ProcessMapImageData();
                mapHtml = File.ReadAllText(path + "/" + htmlFilename);
            }
            data.Html = mapHtml;
            data.ImageUrl = virtualDir + "/" + pngFilename;
            if (string.IsNullOrEmpty(data.AltText))
            {
                data.AltText = ProcessMapEditor.Data.V3.ProcessMapUtil.GetAltText(pmXml);
            }

            return data;
        }

        /// <summary>
        /// The file name in a stored property value: the part before any "|", trimmed, without any
        /// folder, e.g. "dir/abc.xml| Start End" gives "abc.xml"; null gives null.
        /// </summary>
        protected static string ParseFilename(string identifier)
        {
            if (identifier == null)
            {
                return null;
            }
            int bar = identifier.IndexOf('|');
            string name = (bar < 0 ? identifier : identifier.Substring(0, bar)).Trim();
            return name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }
    }
}
