/*
 * Renders and edits a page's process map property. The stored value is an XML file name,
 * optionally followed by "|" and the map's text, and both modes cut it at the first "|". View mode
 * shows the rendered image with its HTML image map, picking published or pending output from the
 * page status. Edit mode copies the current map into a new "temp__" file, opens the editor on that
 * copy and keeps the copy's name in a hidden text box. ApplyEditChanges writes that name back, and
 * the page save handlers later remove the prefix.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer;
using EPiServer.Core;
using EPiServer.Web.PropertyControls;
using log4net;
using Beldavia;
using ProcessMap.EPiServer6.Core;
using ProcessMap.EPiServer6.Extensions.ProcessMapExtension;
using ProcessMap.EpiserverX.Common.Property;
using ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;
using ProcessMap.Server;
using ProcessMap.Server.Common;

namespace ProcessMap.EPiServer6.Property
{
	public class PropertyProcessMapControl : PropertyDataControl
	{
		/// <summary>
		/// -1 marks a position not yet read; VerticalLine and HorizontalLine replace it with the
		/// page value or 0.
		/// </summary>
		private int _verticalLine = -1;
		private int _horizontalLine = -1;
		private const string TempFilePrefix = "temp__";
		private TextBox _hiData;

		public override void CreateDefaultControls()
		{
			string value = HttpUtility.HtmlEncode(PropertyData.Value == null ? "" : PropertyData.ToString());

			if(string.IsNullOrEmpty(value))
			{
				return;
			}
			if(value.Contains("|"))
			{
				value = value.Substring(0, value.IndexOf("|"));
			}
			// Published pages read "published__" output and all others "pending__"; e.g. "abc.xml"
			// on a draft is looked up as "pending__abc.xml".
			if(CurrentPage.Status == VersionStatus.Published)
			{
				value = "published__" + value;
			}
			else
			{
				value = "pending__" + value;
			}
			ProcessMapImageData data = DataService.Instance.GetProcessMapImageData(value);
			// Without image data nothing is rendered.
			if(data == null)
			{
				return;
			}

			// The names come from ClientID, so several map properties on one page do not collide.
			HtmlMapHelper htmlMap = new HtmlMapHelper
			{
				MapName = ClientID + "_Map",
				OpenProcessMapName = ClientID + "_LoadProcessMap",
				UniqueLayerId = ClientID,
			};

			Image processMapImg = new Image
			{
				ImageUrl = data.ImageUrl,
				AlternateText = string.IsNullOrEmpty(data.AltText) ? BaseEPiUtil.Configuration.AltText : data.AltText,
				GenerateEmptyAlternateText = true
			};
			processMapImg.Attributes.Add("usemap", "#" + htmlMap.MapName);
			Controls.Add(processMapImg);

			Controls.Add(new LiteralControl(Drawer.FixHtml(data.Html, htmlMap)));

			PropertyProcessMapControlUtil.AddHeaderTags(Page.Header, BaseEPiUtil.Configuration.CssPath, BaseEPiUtil.ProcessMapExtensionVirtualDir);
		}

		public override void CreateEditControls()
		{
			// A disabled property shows only an inert Edit button, and no working copy is made.
			if(!IsEnabled)
			{
				string disabledButtonHTML = "<input type='button' value=\"" + LanguageManager.Instance.TranslateFallback("/ProcessMapExtension/Edit/EditProcessMap", "Edit process map") + "\" disabled />";
				Controls.Add(new LiteralControl(disabledButtonHTML));
				return;
			}

			_hiData = new TextBox { };
			_hiData.Style.Add("display", "none");
			// The box's ID is the property name, and its text is what ApplyEditChanges saves.
			_hiData.ID = Name;
			string currentFileName = HttpUtility.HtmlEncode(PropertyData.Value == null ? "" : PropertyData.ToString());
			if(currentFileName.Contains("|"))
				currentFileName = currentFileName.Substring(0, currentFileName.IndexOf("|"));
			
			string fileName;
			var dir = new DirectoryInfo(DataService.Instance.ProcessMapXmlDataPath);
			var currentFile = new FileInfo(dir.FullName + @"\" + currentFileName);
			// The current file is copied only if it exists and resolves inside the data folder;
			// otherwise the editor starts from an empty map.
			if(IsInsideFolder(dir.FullName, currentFile.FullName) && currentFile.Exists)
			{
				//Load the current file
				StreamReader reader = currentFile.OpenText();
				fileName = DataService.Instance.SaveProcessMap(null, reader.ReadToEnd());
				reader.Close();
			}
			else
			{
				//Create a new file
				fileName = DataService.Instance.SaveProcessMap(null, "");
			}

			var newFile = new FileInfo(dir.FullName + @"\" + fileName);

			// The prefix lets the page create and save handlers recognise the working copy and
			// rename it to the unprefixed name.
			fileName = TempFilePrefix + fileName;
			newFile.MoveTo(dir.FullName + @"\" + fileName);

			// The box starts with the current file name. The launch script replaces it with the
			// working copy's name, and the delete script replaces it with a single space.
			_hiData.Text = currentFileName;
			Controls.Add(_hiData);

			var page = (PageBase)Page;

			int? folderId = GetFolderId(page);
			string url = PropertyProcessMapControlUtil.CreateProcessMapEditorUrl(page.CurrentPageLink.ID, page.CurrentPage.ParentLink.ID, folderId, fileName, VerticalLine, HorizontalLine, null);

			bool hasLicense = true;
			string licenseErrorMessage = "";

			// A license failure does not block editing; its message is shown below the buttons.
			try
			{
				Beldavia.License.LicenseRuntime.ValidateLicense(null);
			}
			catch(Exception exc)
			{
				licenseErrorMessage = exc.Message;
				hasLicense = false;
			}


			// launch collects anchor names from any editors listed in window.editorList, appends
			// them to the editor URL as "&anchors=a,b" and opens it. It then puts the working
			// copy's name into the hidden box. delete writes a single space because
			// ApplyEditChanges ignores an empty value, and it disables the button.
			string launchEditorScript = "<script type=\"text/javascript\">\r\n\t\t\tfunction " + ClientID + @"launch(){
				EPi.PageLeaveCheck._pageChanged = true;

                var anchors = new Array();
				if( window.editorList ){
					for( var i = 0; i < window.editorList.length; i++ ){
						var editorAnchors = window.editorList[i].editor.document.anchors;
						if( editorAnchors ){
							for( var a = 0; a < editorAnchors.length; a++ ){
                                anchors[ anchors.length ] = editorAnchors[ a ].name;
							}
						}
					}
                }
                var acnhorsParam = '';
                if (anchors.length > 0) {
                    acnhorsParam = '&anchors=' + anchors;
                }
				window.open('" + url + "' + acnhorsParam,'ProcessMap','width=10,height=10');"

				+ "\r\n\t\t\t\tvar button = document.getElementById('" + _hiData.ClientID + @"');
                button.value = '" + fileName + @"';
			}"
			+ "\r\n\t\t\tfunction " + ClientID + @"delete(btn){
				var button = document.getElementById('" + _hiData.ClientID + @"');
				button.value = ' ';
				btn.disabled = true;
			}
			</script>";
			Controls.Add(new LiteralControl(launchEditorScript));
			string editButton = "<input type='button' value=\"" + LanguageManager.Instance.TranslateFallback("/ProcessMapExtension/Edit/EditProcessMap", "Edit process map") + "\" onclick=\"javascript:" + ClientID + "launch();\" />";
			Controls.Add(new LiteralControl(editButton));

			string deleteButton = "&nbsp;<input type='button' value=\"" + LanguageManager.Instance.TranslateFallback("/ProcessMapExtension/Edit/Delete", "Delete") + "\" onclick=\"javascript:" + ClientID + "delete(this);\" ";
			// With no current map there is nothing to delete, so the button is disabled.
			if(string.IsNullOrEmpty(currentFileName.Trim()))
			{
				deleteButton += " disabled=\"disabled\"";
			}

			deleteButton += " />";
			Controls.Add(new LiteralControl(deleteButton));

			if(!hasLicense)
			{
				string error = "<div style=\"color:Red;\">License Error: " + licenseErrorMessage + "</div>";
				Controls.Add(new LiteralControl(error));
			}
		}

		public override void ApplyEditChanges()
		{
			// An empty box leaves the property unchanged; the single space set by the delete
			// script passes this check.
			if(!string.IsNullOrEmpty(_hiData.Text))
			{
				SetValue(_hiData.Text);
			}
		}

		private static bool IsInsideFolder(string folder, string path)
		{
			var basePath = Path.GetFullPath((folder ?? "") + @"\");
			return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns PageFolderID as an int, or null when the property is absent, is not a number
		/// property, or has no value.
		/// </summary>
		private int? GetFolderId(PageBase page)
		{
			int? folderId = null;
			if(page.CurrentPage.Property != null)
			{
				var folderProperty = page.CurrentPage.Property["PageFolderID"] as PropertyNumber;
				if(folderProperty != null && folderProperty.Value != null)
				{
					folderId = StringUtil.ToInt(folderProperty.Value.ToString());
				}
			}
			return folderId;
		}

		private int VerticalLine
		{
			get
			{
				if(_verticalLine == -1)
				{
					_verticalLine = 0;
					if(CurrentPage["ProcessMapVerticalLinePosition"] != null)
					{
						try
						{
							// A value that is not an int is ignored, and the position stays 0.
							_verticalLine = (int)CurrentPage["ProcessMapVerticalLinePosition"];
						}
						catch(Exception)
						{

						}
					}
				}
				return _verticalLine;
			}
		}

		private int HorizontalLine
		{
			get
			{
				if(_horizontalLine == -1)
				{
					_horizontalLine = 0;
					if(CurrentPage["ProcessMapHorizontalLinePosition"] != null)
					{
						try
						{
							_horizontalLine = (int)CurrentPage["ProcessMapHorizontalLinePosition"];
						}
						catch(Exception)
						{

						}
					}
				}
				return _horizontalLine;
			}
		}
	}
}
