// Stand-in for the EPiServer 7 host (not available here): the service locator, URL building and
// permanent links (pages "~/link/{guid}.aspx", files of the virtual path providers
// "~/link/{guid}{extension}"; PermanentLinkModule serves both), the preferred content language,
// the current user, localization, and a plain search over the providers' files that the episerver
// section's searchActive="true" switches on.
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using EPiServer.Core;
using EPiServer.Search.Queries.Lucene;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Hosting;

namespace EPiServer
{
    /// <summary>A URL as a path and a query.</summary>
    public class UrlBuilder
    {
        public UrlBuilder(string url)
        {
            int q = url.IndexOf('?');
            Path = q < 0 ? url : url.Substring(0, q);
            QueryCollection = HttpUtility.ParseQueryString(q < 0 ? "" : url.Substring(q + 1));
        }

        public string Path { get; set; }
        public NameValueCollection QueryCollection { get; private set; }

        /// <summary>The epslanguage parameter; null or "" removes it.</summary>
        public string QueryLanguage
        {
            get { return QueryCollection["epslanguage"]; }
            set { if (string.IsNullOrEmpty(value)) QueryCollection.Remove("epslanguage"); else QueryCollection["epslanguage"] = value; }
        }

        public override string ToString() => QueryCollection.Count == 0 ? Path : Path + "?" + QueryCollection;
    }
}

namespace EPiServer.ServiceLocation
{
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }

    /// <summary>One instance of each service; IPermanentLinkMapper is PermanentLinkMapper.</summary>
    public static class ServiceLocator
    {
        public static IServiceLocator Current { get; set; } = new Singletons();

        private class Singletons : IServiceLocator
        {
            private readonly ConcurrentDictionary<Type, object> _instances = new ConcurrentDictionary<Type, object>();

            public T GetInstance<T>() => (T)_instances.GetOrAdd(typeof(T), t => Activator.CreateInstance(t == typeof(IPermanentLinkMapper) ? typeof(PermanentLinkMapper) : t));
        }
    }

    public class ServiceLocationHelper
    {
        private readonly IServiceLocator _locator;

        public ServiceLocationHelper(IServiceLocator locator) => _locator = locator;

        public IPermanentLinkMapper PermanentLinkMapper() => _locator.GetInstance<IPermanentLinkMapper>();
    }
}

namespace EPiServer.Web.Routing
{
    /// <summary>The service that builds content URLs (ProcessMap gets it, and builds its URLs itself).</summary>
    public class UrlResolver
    {
    }
}

namespace EPiServer.Web
{
    public interface IPermanentLinkMapper
    {
        /// <summary>The permanent link of a file of a virtual path provider, else null.</summary>
        PermanentLinkMap Find(UrlBuilder url);

        /// <summary>The page URL or file path that a permanent link stands for.</summary>
        bool TryToMapped(string url, out string mappedUrl);
    }

    public class PermanentLinkMap
    {
        public UrlBuilder PermanentLinkUrl { get; set; }
        public bool HasPermanentLinkUrl => PermanentLinkUrl != null;
    }

    /// <summary>A file's Guid is the MD5 of its virtual path; a page's holds its id.</summary>
    public class PermanentLinkMapper : IPermanentLinkMapper
    {
        private static readonly Regex Link = new Regex(@"/link/([0-9a-f]{32})", RegexOptions.IgnoreCase);

        public static IPermanentLinkMapper Instance => ServiceLocator.Current.GetInstance<IPermanentLinkMapper>();

        public PermanentLinkMap Find(UrlBuilder url)
        {
            var file = GenericHostingEnvironment.VirtualPathProvider.GetFile(url.Path);
            return file == null ? null : new PermanentLinkMap { PermanentLinkUrl = PermanentLinkUtility.GetPermanentLinkUrl(FileGuid(file.VirtualPath), VirtualPathUtility.GetExtension(file.VirtualPath)) };
        }

        public bool TryToMapped(string url, out string mappedUrl)
        {
            mappedUrl = null;
            Match m = Link.Match(url ?? "");
            if (!m.Success)
                return false;
            var guid = new Guid(m.Groups[1].Value);
            byte[] bytes = guid.ToByteArray();
            var file = VirtualPathHandler.Instance.AllFiles().FirstOrDefault(f => FileGuid(f.VirtualPath) == guid);
            if (file != null)
                mappedUrl = file.VirtualPath;
            else if (bytes.Skip(4).All(b => b == 0))
                try { mappedUrl = DataFactory.Instance.GetPage(new PageReference(BitConverter.ToInt32(bytes, 0))).LinkURL; }
                catch (PageNotFoundException) { }
            return mappedUrl != null;
        }

        private static Guid FileGuid(string virtualPath)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(virtualPath.ToLowerInvariant())));
        }
    }

    public static class PermanentLinkUtility
    {
        public static UrlBuilder GetPermanentLinkUrl(Guid guid, string extension) => new UrlBuilder("~/link/" + guid.ToString("N") + (string.IsNullOrEmpty(extension) ? ".aspx" : extension));
    }

    /// <summary>Sends a request for a permanent link ("/link/…", also after a language segment) on to what it stands for.</summary>
    public class PermanentLinkModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) =>
            {
                var context = ((HttpApplication)sender).Context;
                string mapped, query = context.Request.Url.Query;
                if (PermanentLinkMapper.Instance.TryToMapped(context.Request.Path, out mapped))
                    context.Response.Redirect(query.Length == 0 ? mapped : mapped + (mapped.Contains("?") ? "&" : "?") + query.Substring(1));
            };
        }

        public void Dispose()
        {
        }
    }
}

namespace EPiServer.Globalization
{
    public static class ContentLanguage
    {
        /// <summary>The request's epslanguage, else the UI culture.</summary>
        public static CultureInfo PreferredCulture
        {
            get
            {
                string language = HttpContext.Current == null ? null : HttpContext.Current.Request["epslanguage"];
                return string.IsNullOrEmpty(language) ? CultureInfo.CurrentUICulture : CultureInfo.GetCultureInfo(language);
            }
        }
    }
}

namespace EPiServer.Framework.Localization
{
    /// <summary>Texts of the language file (LanguageManager), in the UI culture unless one is named.</summary>
    public class LocalizationService
    {
        public static LocalizationService Current { get; } = new LocalizationService();

        public string GetString(string resourceKey) => GetString(resourceKey, "[Missing text '" + resourceKey + "']");

        public string GetString(string resourceKey, string fallback) => GetStringByCulture(resourceKey, fallback, CultureInfo.CurrentUICulture);

        public string GetStringByCulture(string resourceKey, string fallback, CultureInfo culture) => LanguageManager.Instance.TranslateFallback(resourceKey, fallback, culture.TwoLetterISOLanguageName);
    }
}

namespace EPiServer.Security
{
    public static class PrincipalInfo
    {
        public static IPrincipal Current => HttpContext.Current != null ? HttpContext.Current.User : Thread.CurrentPrincipal;
        public static bool HasAdminAccess => Current != null && (Current.IsInRole("WebAdmins") || Current.IsInRole("Administrators"));
    }
}

namespace EPiServer.Search
{
    public class SearchSettings
    {
        public static SearchSettings Config { get; } = new SearchSettings();
        public bool Active => (WebConfigurationManager.GetSection("episerver") as NameValueCollection)?["searchActive"] == "true";
    }

    public class SearchIndexConfig
    {
        public string NamedIndexingService { get; set; }
        public Collection<string> NamedIndexes { get; } = new Collection<string>();
    }

    public class IndexResponseItem
    {
        public Uri Uri { get; set; }
    }

    public class SearchResults
    {
        public Collection<IndexResponseItem> IndexResponseItems { get; } = new Collection<IndexResponseItem>();
    }

    public class SearchHandler
    {
        public static SearchHandler Instance { get; } = new SearchHandler();

        /// <summary>One page of the files that the query matches, in path order; an item's Uri is the file's permanent link.</summary>
        public SearchResults GetSearchResults(IQueryExpression query, string namedIndexingService, Collection<string> namedIndexes, int page, int pageSize)
        {
            var results = new SearchResults();
            foreach (var file in VirtualPathHandler.Instance.AllFiles().Where(query.IsMatch).OrderBy(f => f.VirtualPath).Skip((page - 1) * pageSize).Take(pageSize))
                results.IndexResponseItems.Add(new IndexResponseItem { Uri = new Uri(PermanentLinkMapper.Instance.Find(new UrlBuilder(file.VirtualPath)).PermanentLinkUrl.ToString(), UriKind.Relative) });
            return results;
        }
    }
}

namespace EPiServer.Search.Queries.Lucene
{
    public enum LuceneOperator { AND, OR }

    /// <summary>A condition on a file of the search.</summary>
    public interface IQueryExpression
    {
        bool IsMatch(VirtualFile file);
    }

    public class GroupQuery : IQueryExpression
    {
        private readonly LuceneOperator _operator;

        public GroupQuery(LuceneOperator luceneOperator) => _operator = luceneOperator;

        public Collection<IQueryExpression> QueryExpressions { get; } = new Collection<IQueryExpression>();

        public bool IsMatch(VirtualFile file) => _operator == LuceneOperator.AND ? QueryExpressions.All(q => q.IsMatch(file)) : QueryExpressions.Any(q => q.IsMatch(file));
    }

    /// <summary>The file's name holds the text (any case).</summary>
    public class FieldQuery : IQueryExpression
    {
        private readonly string _text;

        public FieldQuery(string queryExpression) { _text = queryExpression ?? ""; }

        public bool IsMatch(VirtualFile file) => file.Name.IndexOf(_text, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public class UnifiedFileQuery : IQueryExpression
    {
        public bool IsMatch(VirtualFile file) => file is UnifiedFile;
    }

    /// <summary>The file lies below one of the added directories.</summary>
    public class VirtualPathQuery : IQueryExpression
    {
        private readonly Collection<string> _paths = new Collection<string>();

        public void AddDirectoryNodes(VersioningDirectory directory) => _paths.Add(directory.VirtualPath);

        public bool IsMatch(VirtualFile file) => _paths.Any(p => file.VirtualPath.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The user may read the file: every user may read every file here.</summary>
    public class AccessControlListQuery : IQueryExpression
    {
        private IPrincipal _principal;

        public void AddAclForUser(IPrincipal principal, HttpContext context) => _principal = principal;

        public bool IsMatch(VirtualFile file) => _principal != null;
    }
}
