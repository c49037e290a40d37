/*
 * Supplies the CMS 5 site's one shared data service: the base class stores and renders maps, and
 * this class lists the published pages holding maps and the enabled languages. GetPageCollection
 * first collects the page types that have a map property. It then searches below the start page
 * for pages of those types and reads each language branch's property value. It keeps only values
 * naming an ".xml" file of more than 10 bytes in the data folder, each with a breadcrumb from
 * GetBreadCrumb.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Filters;
using ProcessMap.EPiServerCMS.Property;
using ProcessMapEditor.Data.V3;

namespace ProcessMap.EPiServerCMS.Core
{
	/// <summary>
	/// Maps are stored and rendered by EPiServerDataServiceBase; pages and languages come from CMS 5.
	/// </summary>
	internal class DataService : EpiserverX.Common.EPiServerDataServiceBase
	{
		/// <summary>
		/// Private, so Instance holds the only instance.
		/// </summary>
		private DataService()
		{
		}

		public static DataService Instance { get; } = new DataService();

		public override string ProcessMapBasePath
		{
			get { return new Uri(Settings.Instance.SiteUrl, "Extensions/ProcessMapExtension").AbsoluteUri; }
		}

		/// <summary>
		/// Published language branches below the start page whose map file has more than 10 bytes (else it is empty).
		/// </summary>
		public override ProcessMapPage[] GetPageCollection()
		{
			var result = new List<ProcessMapPage>();
			var definitionType = PageDefinitionType.Load(typeof(PropertyProcessMap).FullName, "ProcessMap.EPiServerCMS");
			// When the map property type is not registered, no page can hold a map, so the result
			// is empty.
			if (definitionType == null)
				return result.ToArray();
			// Definitions are matched by type name, and one page type can contribute several map
			// properties.
			var definitions = PageType.List().SelectMany(t => t.Definitions).Where(d => d.Type.Name == definitionType.Name).ToList();
			var criteria = new PropertyCriteriaCollection();
			foreach (int pageTypeId in definitions.Select(d => d.PageTypeID).Distinct())
				criteria.Add(new PropertyCriteria { Condition = CompareCondition.Equal, Name = "PageTypeID", Type = PropertyDataType.PageType, Value = pageTypeId.ToString(), Required = false });
			// No page type has a map property, so there is nothing to search for.
			if (criteria.Count == 0)
				return result.ToArray();

			foreach (PageData page in DataFactory.Instance.FindPagesWithCriteria(PageReference.StartPage, criteria))
				foreach (PageData branch in DataFactory.Instance.GetLanguageBranches(page.PageLink))
					foreach (PageDefinition definition in definitions.Where(d => d.PageTypeID == branch.PageTypeID && !branch.PendingPublish))
					{
						string value = branch[definition.Name] as string;
						// ParseFilename drops the text after "|" and any folder, so "dir/a.xml|
						// Start" gives "a.xml"; a value giving "" is skipped.
						if (value == null || !value.Contains(".xml") || ParseFilename(value) == "")
							continue;
						var file = new FileInfo(Path.Combine(ProcessMapXmlDataPath, ParseFilename(value)));
						if (file.Exists && file.Length > 10)
							result.Add(new ProcessMapPage { Language = branch.LanguageID, PropertyName = definition.Name, PageName = branch.PageName, FileName = file.Name, BreadCrumb = GetBreadCrumb(branch) });
					}
			return result.ToArray();
		}

		public override string[] GetAllLanguages()
		{
			return LanguageBranch.ListEnabled().Select(l => l.Culture.Name).ToArray();
		}

		/// <summary>
		/// The names of the page's ancestors below the root, in its language where they have it, e.g. "Products/Tools/".
		/// </summary>
		private static string GetBreadCrumb(PageData page)
		{
			string breadCrumb = "";
			// The walk stops at an empty link or at the root, so the root's name is never
			// included.
			for (var link = page.ParentLink; !PageReference.IsNullOrEmpty(link) && link != PageReference.RootPage; )
			{
				// Falls back to the parent in any language when it has no version in the page's
				// language.
				var parent = DataFactory.Instance.GetPage(link, new LanguageSelector(page.LanguageBranch)) ?? DataFactory.Instance.GetPage(link);
				// Prepending keeps top-down order: parents Tools, then Products above it, give
				// "Products/Tools/".
				breadCrumb = parent.PageName + "/" + breadCrumb;
				link = parent.ParentLink;
			}
			return breadCrumb;
		}
	}
}
