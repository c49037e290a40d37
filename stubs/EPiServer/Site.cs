// Stand-in for the EPiServer CMS host (not available here): site settings from web.config, the
// language file, plug-in attributes, and the initialization framework that runs
// [InitializableModule]s on the first request.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Compilation;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Xml;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;

namespace EPiServer.Configuration
{
    /// <summary>
    /// The "episerver" section of web.config (a NameValueSectionHandler): siteUrl, uiUrl,
    /// pageStartId, pageRootId, and the host's contentFile and languageFile.
    /// </summary>
    public class Settings
    {
        private static Settings _instance;
        private readonly NameValueCollection _values;

        private Settings(NameValueCollection values)
        {
            _values = values ?? new NameValueCollection();
        }

        public static Settings Instance
        {
            get { return _instance ?? (_instance = new Settings(WebConfigurationManager.GetSection("episerver") as NameValueCollection)); }
        }

        public Uri SiteUrl { get { return new Uri(_values["siteUrl"] ?? "http://127.0.0.1/"); } }
        public Uri UIUrl { get { return new Uri(_values["uiUrl"] ?? "~/ui/", UriKind.RelativeOrAbsolute); } }
        public int PageStartId { get { return int.Parse(_values["pageStartId"] ?? "2"); } }
        public int PageRootId { get { return int.Parse(_values["pageRootId"] ?? "1"); } }
        public string ContentFile { get { return _values["contentFile"] ?? "~/App_Data/content.xml"; } }
        public string LanguageFile { get { return _values["languageFile"] ?? "~/lang/language.xml"; } }
    }
}

namespace EPiServer.Core
{
    /// <summary>
    /// Texts of the language file: &lt;languages&gt;&lt;language id="en"&gt;, then one element per
    /// key part, e.g. /ProcessMapExtension/Edit/Delete. The request's epslanguage picks the
    /// language, else the first one.
    /// </summary>
    public class LanguageManager
    {
        private static LanguageManager _instance;
        private readonly XmlDocument _document = new XmlDocument();

        public static LanguageManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    var manager = new LanguageManager();
                    manager._document.Load(HostingEnvironment.MapPath(Configuration.Settings.Instance.LanguageFile));
                    _instance = manager;
                }
                return _instance;
            }
        }

        public string Translate(string key)
        {
            return TranslateFallback(key, "[Missing text '" + key + "']");
        }

        public string TranslateFallback(string key, string fallback)
        {
            var context = HttpContext.Current;
            return TranslateFallback(key, fallback, context == null ? null : context.Request["epslanguage"]);
        }

        public string TranslateFallback(string key, string fallback, string language)
        {
            var node = _document.SelectSingleNode("/languages/language[@id='" + (language ?? "").Replace("'", "") + "']" + key)
                ?? _document.SelectSingleNode("/languages/language[1]" + key);
            return node == null ? fallback : node.InnerText;
        }
    }
}

namespace EPiServer.PlugIn
{
    [Flags]
    public enum PlugInArea { None = 0, EditPanel = 1, ActionWindow = 2, AdminMenu = 4 }

    /// <summary>Marks a page, control or class as a plug-in of the host's user interface.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class GuiPlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public PlugInArea Area { get; set; }
    }

    /// <summary>Marks a PropertyData class as a property type for page types.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PageDefinitionTypePlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }
}

namespace EPiServer.Framework
{
    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }

    /// <summary>The module runs after the modules that it names.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(params Type[] dependencies)
        {
            Dependencies = dependencies;
        }

        public Type[] Dependencies { get; private set; }
    }
}

namespace EPiServer.Framework.Initialization
{
    public class InitializationEngine
    {
        public List<IInitializableModule> Modules { get; } = new List<IInitializableModule>();

        /// <summary>Finds the [InitializableModule]s of the assemblies and initializes them, dependencies first.</summary>
        public void Initialize(IEnumerable<Assembly> assemblies)
        {
            var types = assemblies.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => t.IsDefined(typeof(InitializableModuleAttribute), false) && typeof(IInitializableModule).IsAssignableFrom(t))
                .ToList();
            var done = new HashSet<Type>();
            Action<Type> visit = null;
            visit = t =>
            {
                if (!done.Add(t))
                    return;
                foreach (ModuleDependencyAttribute d in t.GetCustomAttributes(typeof(ModuleDependencyAttribute), false))
                    foreach (var dependency in d.Dependencies.Where(types.Contains))
                        visit(dependency);
                var module = (IInitializableModule)Activator.CreateInstance(t);
                module.Initialize(this);
                Modules.Add(module);
            };
            types.ForEach(visit);
        }
    }
}

namespace EPiServer.Web
{
    /// <summary>
    /// The host's start-up module: on the first request it initializes the [InitializableModule]s
    /// of the bin assemblies, then raises FirstBeginRequest.
    /// </summary>
    public class InitializationModule : IHttpModule
    {
        private static readonly object InitLock = new object();
        private static bool _initialized;

        public static event EventHandler FirstBeginRequest;

        public static InitializationEngine Engine { get; } = new InitializationEngine();

        public void Init(HttpApplication application)
        {
            application.BeginRequest += OnBeginRequest;
        }

        private static void OnBeginRequest(object sender, EventArgs e)
        {
            lock (InitLock)
            {
                if (_initialized)
                    return;
                _initialized = true;
                Engine.Initialize(BuildManager.GetReferencedAssemblies().Cast<Assembly>());
                if (FirstBeginRequest != null)
                    FirstBeginRequest(sender, e);
            }
        }

        public void Dispose()
        {
        }
    }
}
