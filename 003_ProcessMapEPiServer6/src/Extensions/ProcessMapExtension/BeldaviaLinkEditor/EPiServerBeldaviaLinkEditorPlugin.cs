/*
 * Adds an EPiServer tab to the Beldavia link editor. The tab shows a user control loaded from
 * EPiServerBrowser.ascx, and a script function writes the chosen URL into the form input named by
 * ValueInputID. ValidateURL accepts only site-relative paths.
 */
using System;
using EPiServer;
using BeldaviaLinkEditor;
using ProcessMap.EPiServer6.Extensions.ProcessMapExtension;
using EPiServer.Web.PropertyControls;
using EPiServer.DataAbstraction;
using System.Web.UI;

namespace ProcessMap.EPiServer6.Extensions.ProcessMapExtension.BeldaviaLinkEditor
{
	public class EPiServerBeldaviaLinkEditorPlugin : IBeldaviaLinkEditorPlugin
	{
		/// <summary>
		/// This ID must match the element the tab's script writes to, because CustomScripts builds
		/// its selector through ValueInputID.
		/// </summary>
		public const string VALUE_INPUT_ID = "EPiPluginInput";
		public const string TAB_NAME = "EPiServer";

		#region IBeldaviaLinkEditorPlugin Members
		public BeldaviaLinkEditorPluginType PluginType
		{
			get { return BeldaviaLinkEditorPluginType.TAB_PLUGIN; }
		}

		public BeldaviaLinkEditorPluginTargetArea TargetArea
		{
			get { return BeldaviaLinkEditorPluginTargetArea.AREAS; }
		}

		public string UniquePluginName
		{
			get { return "EPiServerBeldaviaLinkEditorPlugin"; }
		}

		public string ShortDescription
		{
			get { return "BeldaviaLinkEditor plugin for EPiServer"; }
		}

		public string DisplayValue
		{
			get { return "DisplayValue"; }
		}

		public string DisplayValueID
		{
			get { return "DisplayValueID"; }
		}

		public string ControlButton
		{
			get { return "ControlButton"; }
		}

		public string ControlButtonID
		{
			get { return "ControlButtonID"; }
		}

		public string CustomScripts
		{
			// The generated function sets the named element of the first form; e.g.
			// EPiServerBrowser_ValueInput('/about/') puts "/about/" into EPiPluginInput.
			get { return "<script type=\"text/javascript\"> function EPiServerBrowser_ValueInput(url) { document.forms[0].elements['" + ValueInputID + "'].value = url;}</script>"; }
		}

		public string InitializingScriptCalls
		{
			get { return ""; }
		}

		public string CustomInvisibleHTML
		{
			get { return "CustomInvisibleHTML"; }
		}

		public string ValueInputID
		{
			get { return VALUE_INPUT_ID; }
		}

		public string TabName
		{
			get { return TAB_NAME; }
		}

		public Control CustomTabControl
		{
			get {
				// A new EPiServerBrowser is created on every read only to call LoadControl, so
				// each access returns a new control instance.
				var p = new EPiServerBrowser();
				return p.LoadControl("/Extensions/ProcessMapExtension/BeldaviaLinkEditor/EPiServerBrowser.ascx");
			}
		}

		/// <summary>
		/// Null or empty gives false; otherwise only values starting with "/" pass, so "/news/" is
		/// accepted and "news/" is rejected.
		/// </summary>
		public bool ValidateURL(string url)
		{
			if(string.IsNullOrEmpty(url))
			{
				return false;
			}
			return url.StartsWith("/");
		}
		#endregion
	}
}
