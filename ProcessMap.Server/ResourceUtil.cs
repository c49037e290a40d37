using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ProcessMap.Server
{
    /// <summary>
    /// Files embedded in this assembly that a plug-in copies into its TemplateFolder at start-up.
    /// </summary>
    public static class ResourceUtil
    {
        /// <summary>
        /// Symbol files (map XML), file name to text.
        /// </summary>
        public static Dictionary<string, string> GetSymbolResourceFiles()
        {
            return Read("Symbols.", stream => new StreamReader(stream).ReadToEnd());
        }

        /// <summary>
        /// Document type images (PNG), file name to bytes.
        /// </summary>
        public static Dictionary<string, byte[]> GetDocumentTypeImages()
        {
            return Read("DocumentTypeImages.", stream =>
            {
                var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            });
        }

        private static Dictionary<string, T> Read<T>(string prefix, Func<Stream, T> read)
        {
            Assembly assembly = typeof(ResourceUtil).Assembly;
            var files = new Dictionary<string, T>();
            foreach (string name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(prefix)))
            {
                using (Stream stream = assembly.GetManifestResourceStream(name))
                {
                    files[name.Substring(prefix.Length)] = read(stream);
                }
            }
            return files;
        }
    }
}
