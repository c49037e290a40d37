/*
 * Describes an EPiServer tab to the link editor. It supplies fixed names and IDs, and a script
 * that writes a chosen URL into the hidden input named by ValueInputID. It also supplies the user
 * control loaded as the tab's content, and a URL check that accepts only site-relative paths.
 * EPiServerBrowser runs that same check on the incoming URL before it fills in its form.
 */
using System;
using BeldaviaLinkEditor;
using System.Web.UI;

namespace ProcessMap.EPiServer4.Extensions.ProcessMapExtension.BeldaviaLinkEditor
{
    public class EPiServerBeldaviaLinkEditorPlugin : IBeldaviaLinkEditorPlugin
    {
        public BeldaviaLinkEditorPluginType PluginType
        {
            get { return BeldaviaLinkEditorPluginType.ASCXFile; }
        }

        public BeldaviaLinkEditorPluginTargetArea TargetArea
        {
            get { return BeldaviaLinkEditorPluginTargetArea.ReferenceSource; }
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
            get
            {
                // The generated EPiServerBrowser_ValueInput function looks up the input by
                // ValueInputID in the first form on the page. The rendered input must carry that
                // same ID, EPiPluginInput.
                return "<script type=\"text/javascript\"> "
                    + "function EPiServerBrowser_ValueInput(url) { "
                    + "document.forms[0].elements['" + ValueInputID + "'].value = url;"
                    + "}"
                    + "</script>";
            }
        }

        public string InitializingScriptCalls
        {
            get { return ""; }
        }

        public string CustomInvisibleHTML
        {
            get { return "CustomInvisibleHTML"; }
        }

        /// <summary>
        /// Shared by ValueInputID and the script in CustomScripts, so both always name the same
        /// input.
        /// </summary>
        public const string VALUE_INPUT_ID = "EPiPluginInput";
        public string ValueInputID
        {
            get { return VALUE_INPUT_ID; }
        }
        
        public const string TAB_NAME = "EPiServer";
        public string TabName
        {
            get { return TAB_NAME; }
        }

        public System.Web.UI.Control CustomTabControl
        {
            get
            {
                // A throwaway EPiServerBrowser is created only to call LoadControl, which builds
                // the control from the ascx at that path. Each read of this property builds a new
                // control.
                EPiServerBrowser browser = new EPiServerBrowser();

                return browser.LoadControl("/Extensions/ProcessMapExtension/BeldaviaLinkEditor/EPiServerBrowser.ascx");
            }
        }

        public bool ValidateURL(string url)
        {
            if (String.IsNullOrEmpty(url))
            {
                return false;
            }

            return url.StartsWith("/");
        }
    }
}
