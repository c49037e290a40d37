// Stand-in for EPiServer 7's file system (not available here): virtual path providers over folders,
// as the "episerver.virtualPathProviders" section of web.config lists them (<providers><add
// name, type, virtualPath, physicalPath, showInFileManager />); the provider of page folders is the
// one that the episerver section's pageFolderVirtualPathProvider names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;

namespace EPiServer.Web.Hosting
{
    /// <summary>Files and folders below PhysicalPath, at virtual paths below VirtualPathRoot ("/Global/").</summary>
    public class VirtualPathUnifiedProvider : VirtualPathProvider
    {
        public VirtualPathUnifiedProvider(string name, NameValueCollection configParameters)
        {
            Name = name;
            VirtualPathRoot = VirtualPathUtility.ToAbsolute(configParameters["virtualPath"]);
            PhysicalPath = Path.GetFullPath(configParameters["physicalPath"]);
        }

        public string Name { get; private set; }
        public string VirtualPathRoot { get; private set; }
        public string PhysicalPath { get; private set; }

        /// <summary>The physical path of a valid virtual path below the root, else null.</summary>
        public string MapPath(string virtualPath)
        {
            if (!VirtualPathUtilityEx.IsValidVirtualPath(virtualPath))
                return null;
            string path = VirtualPathUtility.ToAbsolute(virtualPath);
            if (!(path + "/").StartsWith(VirtualPathRoot, StringComparison.OrdinalIgnoreCase))
                return null;
            return Path.Combine(PhysicalPath, path.Length > VirtualPathRoot.Length ? path.Substring(VirtualPathRoot.Length) : "");
        }

        internal string ToVirtualPath(string physicalPath, bool directory)
        {
            string relative = physicalPath.Length > PhysicalPath.Length ? physicalPath.Substring(PhysicalPath.Length + 1) : "";
            return VirtualPathRoot + relative.Replace(Path.DirectorySeparatorChar, '/') + (directory && relative != "" ? "/" : "");
        }

        /// <summary>
        /// This provider answers null for a path it cannot serve, and GetDirectory does the same.
        /// The System.Web base GetFile would instead pass the path on to the Previous provider.
        /// FileExists and DirectoryExists are not overridden, so the base class answers them from
        /// Previous, or with false when there is none, and never looks at this provider's folder.
        /// </summary>
        public override VirtualFile GetFile(string virtualPath)
        {
            string path = MapPath(virtualPath);
            return path != null && File.Exists(path) ? new UnifiedFile(this, path) : null;
        }

        public override VirtualDirectory GetDirectory(string virtualPath)
        {
            string path = MapPath(virtualPath);
            return path != null && Directory.Exists(path) ? CreateDirectory(path.TrimEnd(Path.DirectorySeparatorChar)) : null;
        }

        internal virtual UnifiedDirectory CreateDirectory(string physicalPath) { return new UnifiedDirectory(this, physicalPath); }
    }

    /// <summary>A provider with versioned files (here: the files as they are); the file manager lists it unless showInFileManager="false".</summary>
    public class VirtualPathVersioningProvider : VirtualPathUnifiedProvider
    {
        public VirtualPathVersioningProvider(string name, NameValueCollection configParameters) : base(name, configParameters)
        {
            ShowInFileManager = configParameters["showInFileManager"] != "false";
        }

        public bool ShowInFileManager { get; set; }

        internal override UnifiedDirectory CreateDirectory(string physicalPath) { return new VersioningDirectory(this, physicalPath); }
    }

    public class UnifiedDirectory : VirtualDirectory
    {
        private readonly VirtualPathUnifiedProvider _provider;
        private readonly string _path;

        internal UnifiedDirectory(VirtualPathUnifiedProvider provider, string physicalPath) : base(provider.ToVirtualPath(physicalPath, true))
        {
            _provider = provider;
            _path = physicalPath;
        }

        public override string Name { get { return Path.GetFileName(_path); } }

        public override IEnumerable Directories { get { return Directory.GetDirectories(_path).OrderBy(d => d).Select(d => _provider.CreateDirectory(d)).ToList(); } }
        public override IEnumerable Files { get { return Directory.GetFiles(_path).OrderBy(f => f).Select(f => new UnifiedFile(_provider, f)).ToList(); } }
        public override IEnumerable Children { get { return Directories.Cast<object>().Concat(Files.Cast<object>()).ToList(); } }
    }

    public class VersioningDirectory : UnifiedDirectory
    {
        internal VersioningDirectory(VirtualPathUnifiedProvider provider, string physicalPath) : base(provider, physicalPath)
        {
        }
    }

    public class UnifiedFile : VirtualFile
    {
        private readonly string _path;

        internal UnifiedFile(VirtualPathUnifiedProvider provider, string physicalPath) : base(provider.ToVirtualPath(physicalPath, false))
        {
            _path = physicalPath;
        }

        public override string Name { get { return Path.GetFileName(_path); } }
        public DateTime Created { get { return File.GetCreationTime(_path); } }
        public DateTime Changed { get { return File.GetLastWriteTime(_path); } }

        public override Stream Open() { return File.OpenRead(_path); }
    }

    /// <summary>The configured providers, each with its settings (Parameters hold virtualPath and the rest).</summary>
    public class VirtualPathHandler
    {
        private static VirtualPathHandler _instance;

        public static VirtualPathHandler Instance { get { return _instance ?? (_instance = new VirtualPathHandler()); } }

        public Dictionary<VirtualPathProvider, ProviderSettings> VirtualPathProviders { get; } = new Dictionary<VirtualPathProvider, ProviderSettings>();

        private VirtualPathHandler()
        {
            var section = WebConfigurationManager.GetSection("episerver.virtualPathProviders") as VirtualPathProvidersSection;
            if (section == null)
                return;
            foreach (ProviderSettings settings in section.Providers)
                VirtualPathProviders.Add((VirtualPathProvider)Activator.CreateInstance(Type.GetType(settings.Type, true), settings.Name, settings.Parameters), settings);
        }

        public static VirtualPathProvider PageFolderProvider
        {
            get
            {
                var episerver = WebConfigurationManager.GetSection("episerver") as NameValueCollection;
                string name = episerver == null ? null : episerver["pageFolderVirtualPathProvider"];
                return Instance.VirtualPathProviders.Where(p => p.Value.Name == name).Select(p => p.Key).FirstOrDefault();
            }
        }

        /// <summary>Every file of every provider.</summary>
        internal IEnumerable<UnifiedFile> AllFiles()
        {
            return VirtualPathProviders.Keys.OfType<VirtualPathUnifiedProvider>().SelectMany(p => AllFiles(p.GetDirectory(p.VirtualPathRoot)));
        }

        private static IEnumerable<UnifiedFile> AllFiles(VirtualDirectory directory)
        {
            return directory == null ? Enumerable.Empty<UnifiedFile>()
                : directory.Files.Cast<UnifiedFile>().Concat(directory.Directories.Cast<VirtualDirectory>().SelectMany(AllFiles));
        }
    }

    public class VirtualPathProvidersSection : ConfigurationSection
    {
        [ConfigurationProperty("providers")]
        public ProviderSettingsCollection Providers { get { return (ProviderSettingsCollection)this["providers"]; } }
    }

    /// <summary>The virtual path provider of the site: it asks each configured provider in turn.</summary>
    public static class GenericHostingEnvironment
    {
        public static VirtualPathProvider VirtualPathProvider { get; } = new Providers();

        private class Providers : VirtualPathProvider
        {
            public override VirtualFile GetFile(string virtualPath) { return VirtualPathHandler.Instance.VirtualPathProviders.Keys.Select(p => p.GetFile(virtualPath)).FirstOrDefault(f => f != null); }
            public override VirtualDirectory GetDirectory(string virtualPath) { return VirtualPathHandler.Instance.VirtualPathProviders.Keys.Select(p => p.GetDirectory(virtualPath)).FirstOrDefault(d => d != null); }
        }
    }
}

namespace EPiServer.Web
{
    public static class VirtualPathUtilityEx
    {
        /// <summary>True for a site path ("/a/b" or "~/a/b") without "..", "\", ":" or invalid characters.</summary>
        public static bool IsValidVirtualPath(string virtualPath)
        {
            return !string.IsNullOrEmpty(virtualPath) && (virtualPath.StartsWith("/") || virtualPath.StartsWith("~/"))
                && !virtualPath.Contains("..") && virtualPath.IndexOfAny(Path.GetInvalidPathChars().Concat(new[] { '\\', ':', '?', '*' }).ToArray()) < 0;
        }
    }
}
