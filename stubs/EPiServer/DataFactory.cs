// Stand-in for the EPiServer CMS host (not available here): DataFactory over an in-memory content
// store that is loaded from the site's content XML file at start; writes stay in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Hosting;
using System.Xml.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Filters;

namespace EPiServer.DataAccess
{
    [Flags]
    public enum SaveAction { None = 0, Save = 1, CheckIn = 2, Publish = 4, ForceNewVersion = 0x80, ForceCurrentVersion = 0x100 }
}

namespace EPiServer.Filters
{
    public enum CompareCondition { Equal, NotEqual, StartsWith, Contained }
}

namespace EPiServer
{
    public class PropertyCriteria
    {
        public string Name { get; set; }
        public PropertyDataType Type { get; set; }
        public string Value { get; set; }
        public CompareCondition Condition { get; set; }
        public bool Required { get; set; }

        internal bool IsMatch(PageData page)
        {
            string actual = Name == "PageTypeID" ? page.PageTypeID.ToString() : Convert.ToString(page[Name]);
            switch (Condition)
            {
                case CompareCondition.NotEqual: return actual != Value;
                case CompareCondition.StartsWith: return actual.StartsWith(Value ?? "");
                case CompareCondition.Contained: return actual.Contains(Value ?? "");
                default: return actual == Value;
            }
        }
    }

    public class PropertyCriteriaCollection : List<PropertyCriteria>
    {
    }

    /// <summary>
    /// The content store: every version of every language branch of every page, held as read-only
    /// PageData. GetPage without a version gives the published version, else the latest.
    /// </summary>
    public partial class DataFactory
    {
        private static readonly object InstanceLock = new object();
        private static DataFactory _instance;

        internal readonly List<PageData> Versions = new List<PageData>();
        internal readonly Dictionary<int, string> MasterLanguage = new Dictionary<int, string>();
        internal readonly List<PageType> PageTypes = new List<PageType>();
        internal readonly List<PageDefinitionType> DefinitionTypes = new List<PageDefinitionType>();
        internal readonly List<LanguageBranch> Languages = new List<LanguageBranch>();
        private int _nextId = 1, _nextWorkId = 1;

        public event PageEventHandler CreatingPage, CreatedPage, SavingPage, SavedPage, DeletingPage, DeletedPage;

        public static DataFactory Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    if (_instance == null)
                    {
                        var factory = new DataFactory();
                        factory.Load(XDocument.Load(HostingEnvironment.MapPath(Configuration.Settings.Instance.ContentFile)).Root);
                        _instance = factory;
                    }
                    return _instance;
                }
            }
        }

        public PageData GetPage(PageReference pageLink)
        {
            // Without a language selector this stub takes the page's master language branch,
            // whereas EPiServer picks the branch for the current request's language.
            var page = Current(pageLink.ID, MasterLanguageOf(pageLink.ID), pageLink.WorkID);
            if (page == null)
                throw new PageNotFoundException(pageLink);
            return page;
        }

        /// <summary>The page in the selected language branch, or null when it has none.</summary>
        public PageData GetPage(PageReference pageLink, ILanguageSelector selector)
        {
            return Current(pageLink.ID, selector == null ? MasterLanguageOf(pageLink.ID) : selector.LanguageBranch, pageLink.WorkID);
        }

        public PageDataCollection GetChildren(PageReference pageLink)
        {
            lock (Versions)
            {
                var ids = Versions.Where(v => v.ParentLink.ID == pageLink.ID).Select(v => v.PageLink.ID).Distinct().ToList();
                return new PageDataCollection(ids.Select(id => GetPage(new PageReference(id))));
            }
        }

        public PageDataCollection GetLanguageBranches(PageReference pageLink)
        {
            lock (Versions)
            {
                var languages = Versions.Where(v => v.PageLink.ID == pageLink.ID).Select(v => v.LanguageBranch).Distinct().ToList();
                return new PageDataCollection(languages.Select(l => Current(pageLink.ID, l, 0)));
            }
        }

        /// <summary>Pages below the start page meeting every required criterion and, if there are others, one of them.</summary>
        public PageDataCollection FindPagesWithCriteria(PageReference pageLink, PropertyCriteriaCollection criterias)
        {
            var result = new PageDataCollection();
            foreach (var page in Descendants(pageLink))
            {
                var optional = criterias.Where(c => !c.Required).ToList();
                if (criterias.Where(c => c.Required).All(c => c.IsMatch(page)) && (optional.Count == 0 || optional.Any(c => c.IsMatch(page))))
                    result.Add(page);
            }
            return result;
        }

        /// <summary>Stores the page as a new or changed version: Creating/Created for a new page, else Saving/Saved.</summary>
        public PageReference Save(PageData page, SaveAction action)
        {
            bool isNew = PageReference.IsNullOrEmpty(page.PageLink);
            var args = new PageEventArgs(page.PageLink, page);
            Raise(isNew ? CreatingPage : SavingPage, args);
            PageData stored;
            lock (Versions)
            {
                int id = isNew ? _nextId++ : page.PageLink.ID;
                string language = page.LanguageBranch ?? MasterLanguageOf(id) ?? Languages[0].LanguageID;
                if (!MasterLanguage.ContainsKey(id))
                    MasterLanguage[id] = language;
                var old = Versions.FirstOrDefault(v => !isNew && v.PageLink.Equals(page.PageLink) && v.LanguageBranch == language);
                bool inPlace = old != null && ((action & SaveAction.ForceCurrentVersion) != 0 || old.Status != VersionStatus.Published && (action & SaveAction.ForceNewVersion) == 0);
                stored = page.CreateWritableClone();
                stored.LanguageBranch = language;
                stored.PageLink = new PageReference(id, inPlace ? old.PageLink.WorkID : _nextWorkId++);
                if ((action & SaveAction.Publish) != 0)
                {
                    stored.Status = VersionStatus.Published;
                    foreach (var v in Versions.Where(v => v.PageLink.ID == id && v.LanguageBranch == language && v.Status == VersionStatus.Published))
                        v.Status = VersionStatus.PreviouslyPublished;
                }
                else
                {
                    stored.Status = (action & SaveAction.CheckIn) != 0 ? VersionStatus.CheckedIn : VersionStatus.CheckedOut;
                }
                if (inPlace)
                    Versions.Remove(old);
                Versions.Add(stored);
            }
            Raise(isNew ? CreatedPage : SavedPage, new PageEventArgs(stored.PageLink, stored));
            if (SavedContent != null)
                SavedContent(this, new ContentEventArgs(stored));
            stored.MakeReadOnly();
            return stored.PageLink;
        }

        /// <summary>Copies the page and its children below the destination; CreatedPage (with no Page) follows each copy.</summary>
        public PageReference Copy(PageReference pageLink, PageReference destinationLink)
        {
            var children = GetChildren(pageLink);
            PageReference copyLink;
            lock (Versions)
            {
                copyLink = new PageReference(_nextId++);
                MasterLanguage[copyLink.ID] = MasterLanguageOf(pageLink.ID);
                foreach (var branch in GetLanguageBranches(pageLink))
                {
                    var copy = branch.CreateWritableClone();
                    copy.PageLink = new PageReference(copyLink.ID, _nextWorkId++);
                    copy.ParentLink = new PageReference(destinationLink.ID);
                    copy.MakeReadOnly();
                    Versions.Add(copy);
                }
            }
            Raise(CreatedPage, new PageEventArgs(copyLink, null));
            foreach (var child in children)
                Copy(child.PageLink, copyLink);
            return copyLink;
        }

        /// <summary>Deletes the page and everything below it; DeletingPage comes first.</summary>
        public void Delete(PageReference pageLink, bool forceDelete)
        {
            // forceDelete is never read, so the page goes even when other pages link to it;
            // EPiServer refuses that case unless forceDelete is true.
            var args = new PageEventArgs(pageLink, GetPage(pageLink));
            Raise(DeletingPage, args);
            lock (Versions)
            {
                var ids = new HashSet<int>(Descendants(pageLink).Select(p => p.PageLink.ID)) { pageLink.ID };
                Versions.RemoveAll(v => ids.Contains(v.PageLink.ID));
            }
            Raise(DeletedPage, args);
        }

        private void Raise(PageEventHandler handler, PageEventArgs args)
        {
            if (handler != null)
                handler(this, args);
        }

        private List<PageData> Descendants(PageReference pageLink)
        {
            var result = new List<PageData>();
            foreach (var child in GetChildren(pageLink))
            {
                result.Add(child);
                result.AddRange(Descendants(child.PageLink));
            }
            return result;
        }

        private string MasterLanguageOf(int id)
        {
            string language;
            return MasterLanguage.TryGetValue(id, out language) ? language : null;
        }

        private PageData Current(int id, string language, int workId)
        {
            lock (Versions)
            {
                var versions = Versions.Where(v => v.PageLink.ID == id && (workId != 0 || v.LanguageBranch == language)).ToList();
                if (workId != 0)
                    return versions.FirstOrDefault(v => v.PageLink.WorkID == workId);
                return versions.FirstOrDefault(v => v.Status == VersionStatus.Published) ?? versions.LastOrDefault();
            }
        }

        /// <summary>Reads languages, page types with their property definitions, and pages with their versions.</summary>
        private void Load(XElement content)
        {
            foreach (var l in content.Elements("language"))
                Languages.Add(new LanguageBranch((string)l.Attribute("id")));
            int definitionId = 1;
            foreach (var t in content.Elements("pageType"))
            {
                var pageType = new PageType { ID = (int)t.Attribute("id"), Name = (string)t.Attribute("name"), FileName = (string)t.Attribute("file") };
                foreach (var d in t.Elements("property"))
                {
                    var type = Type.GetType((string)d.Attribute("type"), true);
                    var definitionType = DefinitionTypes.FirstOrDefault(x => x.TypeName == type.FullName);
                    if (definitionType == null)
                        DefinitionTypes.Add(definitionType = new PageDefinitionType(DefinitionTypes.Count + 1, type));
                    pageType.Definitions.Add(new PageDefinition { ID = definitionId++, Name = (string)d.Attribute("name"), PageTypeID = pageType.ID, Type = definitionType });
                }
                PageTypes.Add(pageType);
            }
            foreach (var p in content.Elements("page"))
            {
                int id = (int)p.Attribute("id");
                _nextId = Math.Max(_nextId, id + 1);
                foreach (var v in p.Elements("version"))
                {
                    var page = new PageData
                    {
                        PageLink = new PageReference(id, _nextWorkId++),
                        ParentLink = new PageReference((int?)p.Attribute("parent") ?? 0),
                        PageTypeID = (int)p.Attribute("type"),
                        LanguageBranch = (string)v.Attribute("language") ?? Languages[0].LanguageID,
                        Status = (VersionStatus)Enum.Parse(typeof(VersionStatus), (string)v.Attribute("status") ?? "Published"),
                        PageName = (string)v.Attribute("name")
                    };
                    if (!MasterLanguage.ContainsKey(id))
                        MasterLanguage[id] = page.LanguageBranch;
                    foreach (var definition in PageTypes.First(x => x.ID == page.PageTypeID).Definitions)
                    {
                        var property = definition.Type.CreatePropertyData();
                        property.Name = definition.Name;
                        property.PageDefinitionID = definition.ID;
                        var value = v.Elements("property").FirstOrDefault(e => (string)e.Attribute("name") == definition.Name);
                        if (value != null)
                            property.ParseToSelf(value.Value);
                        page.Property.Add(property);
                    }
                    page.MakeReadOnly();
                    Versions.Add(page);
                }
            }
        }
    }
}
