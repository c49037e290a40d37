// Stand-in for the EPiServer 4 API of the host (not available here), over the same content store as
// the later versions; the version-4 property hooks sit on PropertyLongString (Core.cs).
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.Configuration;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer
{
    public static class Global
    {
        public static Version4DataFactory EPDataFactory { get; } = new Version4DataFactory();
        public static ApplicationConfiguration EPConfig { get; } = new ApplicationConfiguration();
        public static LanguageManager EPLang => LanguageManager.Instance;
    }

    /// <summary>The DataFactory; a page comes writable (version 4 had no read-only pages), access is not checked.</summary>
    public class Version4DataFactory
    {
        private static DataFactory Store => DataFactory.Instance;

        public event PageEventHandler DeletingPage { add { Store.DeletingPage += value; } remove { Store.DeletingPage -= value; } }
        public event PageEventHandler CreatedPage { add { Store.CreatedPage += value; } remove { Store.CreatedPage -= value; } }

        public PageData GetPage(PageReference pageLink) => Store.GetPage(pageLink).CreateWritableClone();
        /// <summary>
        /// The access level is ignored, so this stub never refuses a page; the host's GetPage with
        /// an AccessLevel checks the current user's access first, and its GetChildren with an
        /// AccessLevel (below) leaves out children the user may not reach.
        /// </summary>
        public PageData GetPage(PageReference pageLink, AccessLevel access) => GetPage(pageLink);
        public PageData GetPage(PageReference pageLink, ILanguageSelector selector) => Store.GetPage(pageLink, selector)?.CreateWritableClone();
        public PageDataCollection GetChildren(PageReference pageLink) => Store.GetChildren(pageLink);
        public PageDataCollection GetChildren(PageReference pageLink, AccessLevel access) => Store.GetChildren(pageLink);
        public PageDataCollection GetLanguageBranches(PageReference pageLink) => Store.GetLanguageBranches(pageLink);
        public PageDataCollection FindPagesWithCriteria(PageReference pageLink, PropertyCriteriaCollection criterias) => Store.FindPagesWithCriteria(pageLink, criterias);
        public PageReference Save(PageData page, SaveAction action) => Store.Save(page, action);
    }

    /// <summary>The "episerver" section of web.config (see Configuration.Settings).</summary>
    public class ApplicationConfiguration
    {
        public string HostUrl => Configuration.Settings.Instance.SiteUrl.GetLeftPart(UriPartial.Authority);
        public PageReference RootPage => PageReference.RootPage;
        public PageReference StartPage => PageReference.StartPage;
        public string EditUrl => Configuration.Settings.Instance.UIUrl.ToString().TrimStart('~') + "edit/";
        public object this[string key] => (WebConfigurationManager.GetSection("episerver") as NameValueCollection)?[key];
    }
}

namespace EPiServer.Core
{
    [Serializable]
    public class PropertyPageReference : PropertyData
    {
        public PageReference PageLink { get; set; }
        public override bool IsNull => PageReference.IsNullOrEmpty(PageLink);
        public override object Value { get { return PageLink; } set { ThrowIfReadOnly(); PageLink = value as PageReference; } }
        public override PropertyDataType Type => PropertyDataType.PageReference;
        public override Type PropertyValueType => typeof(PageReference);
        public override PropertyData ParseToObject(string value) => new PropertyPageReference { PageLink = new PageReference(value) };
        public override void ParseToSelf(string value) => PageLink = new PageReference(value);
    }
}

namespace EPiServer.DataAbstraction
{
    /// <summary>A user's stored settings; this host stores none, so the site's EPsLanguage applies.</summary>
    public class UserSid
    {
        public string Language { get; private set; }

        public static UserSid Load(string sid) => new UserSid();
    }
}

namespace EPiServer.Security
{
    /// <summary>
    /// This stub has only NoAccess, while the host's AccessLevel is a flags enum that also has
    /// levels such as Read, Edit and Administer.
    /// </summary>
    public enum AccessLevel { NoAccess }

    public static class AccessControlList
    {
        public const AccessLevel NoAccess = AccessLevel.NoAccess;
    }

    /// <summary>The signed-in user of the request; Sid is the user name.</summary>
    public class UnifiedPrincipal
    {
        public string Sid { get; private set; }

        public static UnifiedPrincipal Current => new UnifiedPrincipal { Sid = HttpContext.Current?.User?.Identity.Name ?? "" };
    }
}
