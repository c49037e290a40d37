/*
 * Adds an EPiServer tab to the link editor. The tab shows the EPiServerBrowser user control, and
 * the script from CustomScripts defines EPiServerBrowser_ValueInput, which writes a chosen URL
 * into the form element named by ValueInputID.
 */
using System.Web.UI;
using BeldaviaLinkEditor;

namespace ProcessMap.EPiServerCMS.Extensions.ProcessMapExtension.BeldaviaLinkEditor
{
	/// <summary>The link editor's tab: its browser control writes the chosen address into the ValueInputID input.</summary>
	public class EPiServerBeldaviaLinkEditorPlugin : IBeldaviaLinkEditorPlugin
	{
		public BeldaviaLinkEditorPluginType PluginType { get { return BeldaviaLinkEditorPluginType.TAB_PLUGIN; } }
		public BeldaviaLinkEditorPluginTargetArea TargetArea { get { return BeldaviaLinkEditorPluginTargetArea.AREAS; } }
		public string UniquePluginName { get { return "EPiServerBeldaviaLinkEditorPlugin"; } }
		public string ShortDescription { get { return "BeldaviaLinkEditor plugin for EPiServer"; } }
		public string DisplayValue { get { return "DisplayValue"; } }
		public string DisplayValueID { get { return "DisplayValueID"; } }
		public string ControlButton { get { return "ControlButton"; } }
		public string ControlButtonID { get { return "ControlButtonID"; } }
		public string InitializingScriptCalls { get { return ""; } }
		public string CustomInvisibleHTML { get { return "CustomInvisibleHTML"; } }
		/// <summary>
		/// CustomScripts looks the input up by this id, so changing it changes where chosen
		/// addresses are written.
		/// </summary>
		public string ValueInputID { get { return "EPiPluginInput"; } }
		public string TabName { get { return "EPiServer"; } }

		public string CustomScripts
		{
			// The input is looked up in the page's first form only.
			get { return "<script type=\"text/javascript\"> function EPiServerBrowser_ValueInput(url) { document.forms[0].elements['" + ValueInputID + "'].value = url;}</script>"; }
		}

		public Control CustomTabControl
		{
			// Each get loads a new control from this site-absolute path.
			get { return new EPiServerBrowser().LoadControl("/Extensions/ProcessMapExtension/BeldaviaLinkEditor/EPiServerBrowser.ascx"); }
		}

		/// <summary>Only site-relative addresses ("/...") are taken.</summary>
		public bool ValidateURL(string url)
		{
			// "/products" passes, while "products", "" and null fail.
			return !string.IsNullOrEmpty(url) && url.StartsWith("/");
		}
	}
}
