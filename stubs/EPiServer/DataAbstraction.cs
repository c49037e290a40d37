// Stand-in for the EPiServer CMS host (not available here): page types, property definitions,
// versions and language branches of EPiServer.DataAbstraction, read from the content store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer.Core;

namespace EPiServer.DataAbstraction
{
    public class PageType
    {
        public int ID { get; set; }
        public string Name { get; set; }
        /// <summary>The template that shows pages of this type, e.g. "~/templates/Page.aspx".</summary>
        public string FileName { get; set; }
        public PageDefinitionCollection Definitions { get; } = new PageDefinitionCollection();

        public static PageType Load(int id)
        {
            return DataFactory.Instance.PageTypes.FirstOrDefault(t => t.ID == id);
        }

        public static PageTypeCollection List()
        {
            var list = new PageTypeCollection();
            list.AddRange(DataFactory.Instance.PageTypes);
            return list;
        }
    }

    public class PageTypeCollection : List<PageType>
    {
    }

    public class PageDefinition
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int PageTypeID { get; set; }
        public PageDefinitionType Type { get; set; }

        public static PageDefinitionCollection List(int pageTypeId)
        {
            var list = new PageDefinitionCollection();
            var pageType = PageType.Load(pageTypeId);
            if (pageType != null)
                list.AddRange(pageType.Definitions);
            return list;
        }
    }

    public class PageDefinitionCollection : List<PageDefinition>
    {
    }

    /// <summary>A property class that page types use; Name is the class name less "Property".</summary>
    public class PageDefinitionType
    {
        private readonly Type _type;

        internal PageDefinitionType(int id, Type type)
        {
            _type = type;
            ID = id;
            Name = type.Name.StartsWith("Property") ? type.Name.Substring("Property".Length) : type.Name;
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public string TypeName { get { return _type.FullName; } }
        public string AssemblyName { get { return _type.Assembly.GetName().Name; } }

        /// <summary>The definition type of the class, or null when no page type uses it.</summary>
        public static PageDefinitionType Load(string typeName, string assemblyName)
        {
            return DataFactory.Instance.DefinitionTypes.FirstOrDefault(t => t.TypeName == typeName && t.AssemblyName == assemblyName);
        }

        internal PropertyData CreatePropertyData()
        {
            return (PropertyData)Activator.CreateInstance(_type);
        }
    }

    public class PageVersion
    {
        public PageReference ID { get; set; }
        public string LanguageBranch { get; set; }
        public VersionStatus Status { get; set; }

        /// <summary>Every stored version of the page's language branch, oldest first.</summary>
        public static PageVersionCollection List(PageReference pageLink, string languageBranch)
        {
            var list = new PageVersionCollection();
            lock (DataFactory.Instance.Versions)
            {
                list.AddRange(DataFactory.Instance.Versions
                    .Where(v => v.PageLink.ID == pageLink.ID && v.LanguageBranch == languageBranch)
                    .Select(v => new PageVersion { ID = v.PageLink, LanguageBranch = v.LanguageBranch, Status = v.Status }));
            }
            return list;
        }

        /// <summary>EPiServer 4: every stored version of the page, all language branches.</summary>
        public static PageVersionCollection List(PageReference pageLink)
        {
            var list = new PageVersionCollection();
            foreach (var language in DataFactory.Instance.Languages)
                list.AddRange(List(pageLink, language.LanguageID));
            return list;
        }
    }

    public class PageVersionCollection : List<PageVersion>
    {
    }

    public class LanguageBranch
    {
        public LanguageBranch(string languageId)
        {
            LanguageID = languageId;
        }

        public string LanguageID { get; private set; }
        public CultureInfo Culture { get { return CultureInfo.GetCultureInfo(LanguageID); } }

        /// <summary>EPiServer 4 (this host has no disabled languages).</summary>
        public static LanguageBranchCollection List(bool enabledOnly)
        {
            // The enabledOnly argument is ignored, so List(false) returns the same enabled
            // branches as List(true), whereas in EPiServer List(false) also includes disabled
            // branches.
            return ListEnabled();
        }

        public static LanguageBranchCollection ListEnabled()
        {
            var list = new LanguageBranchCollection();
            list.AddRange(DataFactory.Instance.Languages);
            return list;
        }
    }

    public class LanguageBranchCollection : List<LanguageBranch>
    {
    }
}
