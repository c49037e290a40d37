/*
 * Acts as a page property holding a process map reference as "file.xml| title". In view mode it
 * renders the map image and clickable HTML for the published or pending rendering. In edit mode it
 * copies the stored XML to a new temp__ working file and renders a hidden field plus Edit and
 * Delete buttons whose script opens the editor on that copy. ApplyEditChanges runs as the
 * validator on postback: it moves the posted file to its permanent name, stores the new value and
 * removes old working copies. It depends on the hidden field set up by CreateEditControls, so edit
 * controls must be built first.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using EPiServer.Core;
using EPiServer;
using EPiServer.Filters;
using EPiServer.PlugIn;
using EPiServer.DataAbstraction;
using static EPiServer.Global;
using BeldaviaLinkEditor;
using ProcessMap.Server.Common;
using ProcessMap.Server;
using ProcessMap.EpiserverX;
using ProcessMap.EpiserverX.Common;
using ProcessMap.EpiserverX.Common.Property;
using ProcessMap.EPiServerX.Common.Extensions;
using ProcessMapExtension = ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;
using ProcessMap.EPiServer4.Core;
using ProcessMapEditor.Data.V3;
using Beldavia;
using Beldavia.License;


namespace ProcessMap.EPiServer4.Property
{
	[Serializable]
	[PageDefinitionTypePlugIn]
	public class PropertyProcessMap : PropertyLongString
	{
		/// <summary>
		/// Marks editor working copies; the prefix is removed when a change is applied, and such
		/// files older than a day are deleted.
		/// </summary>
		private const string TempFilePrefix = "temp__";

		/// <summary>
		/// Holds the original file name until the launch script swaps in the working copy's name,
		/// or an empty string after Delete.
		/// </summary>
		private TextBox _hiData;

		/// <summary>
		/// Captured in InitializeData and used in view mode to read the page's version status.
		/// </summary>
		private PageReference _pageLink;

		public override void InitializeData(ApplicationConfiguration config, PropertyDataCollection properties)
		{
			// Set only when the PageLink property is a non-null page reference; otherwise the
			// field keeps its default.
			if (!properties["PageLink"].IsNull && properties["PageLink"] is PropertyPageReference)
			{
				PropertyPageReference pageReference = (PropertyPageReference)properties["PageLink"];
				_pageLink = pageReference.PageLink;
			}
			base.InitializeData(config, properties);
		}

		public override PropertyData ParseToObject(string value)
		{
			PropertyProcessMap propertyPD = new PropertyProcessMap();
			propertyPD.Value = value;
			return propertyPD;
		}

		public override void ParseToSelf(string value)
		{
			this.Value = value;

		}

		public override void CreateChildControls(string renderType, Control container)
		{
			// Any render type other than "edit" shows the map itself.
			if (renderType == "edit")
			{
				CreateEditControls(container);
				return;
			}
			CreateDefaultControls(container);
		}


		private void CreateDefaultControls(Control container)
		{
			string identifier = HttpUtility.HtmlEncode(this.Value == null ? "" : this.Value.ToString());
			if (string.IsNullOrEmpty(identifier))
			{
				return;
			}


			//remove friendlyname form identifier
			if (identifier.Contains("|"))
			{
				// "abc.xml| Title" becomes "abc.xml".
				identifier = identifier.Substring(0, identifier.IndexOf("|"));
			}


			//set pending/published prefix
			PageData pageData = EPDataFactory.GetPage(_pageLink);
			// A published page reads the published rendering, any other status the pending one,
			// e.g. "abc.xml" becomes "published__abc.xml".
			if (pageData.Status == VersionStatus.Published)
			{
				identifier = "published__" + identifier;
			}
			else
			{
				identifier = "pending__" + identifier;
			}


			// If the process map cannot be retrieved, do not show anything
			ProcessMapImageData pmid = DataService.Instance.GetProcessMapImageData(identifier);
			if (pmid == null)
			{
				return;
			}


			//Creating html map according to the newly generated process map image
			HtmlMapHelper mapHelper = new HtmlMapHelper
									  {
										  MapName = container.ClientID + "_Map",
										  OpenProcessMapName = container.ClientID + "_LoadProcessMap",
										  UniqueLayerId = container.ClientID
									  };

			Image img = new Image
			{
				ImageUrl = pmid.ImageUrl,
				AlternateText = String.IsNullOrEmpty(pmid.AltText) ? ProcessMapExtension.BaseEPiUtil.Configuration.AltText : pmid.AltText,
				GenerateEmptyAlternateText = true
			};

			// Ties the image to the map element that Drawer.FixHtml emits under the same map name.
			img.Attributes.Add("usemap", "#" + mapHelper.MapName);

			container.Controls.Add(img);
			container.Controls.Add(new LiteralControl(Drawer.FixHtml(pmid.Html, mapHelper)));


			//add css link and loadProcessMap function
			PropertyProcessMapControlUtil.AddHeaderTags(container.Page.Header, ProcessMapExtension.BaseEPiUtil.Configuration.CssPath, ProcessMapExtension.BaseEPiUtil.ProcessMapExtensionVirtualDir);

		}

        private void CreateEditControls(Control container)
		{
			_hiData = new TextBox();
			_hiData.Style.Add("display", "none");
			_hiData.ID = this.Name;
			string identifier = HttpUtility.HtmlEncode(this.Value == null ? "" : this.ToString());

			//remove friendlyname form identifier
			if (identifier.Contains("|"))
			{
				identifier = identifier.Substring(0, identifier.IndexOf("|"));
			}

			//create temporary copy of the page process map. copy is used in process map editor
			string newIdentifier;
			DirectoryInfo dir = new DirectoryInfo(DataService.Instance.ProcessMapXmlDataPath);
			// IsInDirectory rejects a name that resolves outside the data folder, and then a fresh
			// empty map is used instead.
			FileInfo fileInfo = new FileInfo(dir.FullName + @"\" + identifier);
			if (IsInDirectory(fileInfo, dir) && fileInfo.Exists)
			{
				StreamReader reader = fileInfo.OpenText();
				// SaveProcessMap with a null name always picks a new GUID name, so the copy never
				// overwrites the original.
				newIdentifier = DataService.Instance.SaveProcessMap(null, reader.ReadToEnd());
				reader.Close();
			}
			else
			{
				newIdentifier = DataService.Instance.SaveProcessMap(null, "");
			}

			//Rename filename to temporary
			FileInfo tempFileInfo = new FileInfo(dir.FullName + @"\" + newIdentifier);
			// For example "1a2b.xml" is renamed to "temp__1a2b.xml".
			newIdentifier = TempFilePrefix + newIdentifier;
			tempFileInfo.MoveTo(dir.FullName + @"\" + newIdentifier);

			// Posting back without launching the editor sends this original name, so the stored
			// map stays in place.
			_hiData.Text = identifier; //original file name
			container.Controls.Add(_hiData);

			//Process Map Editor (url, tracking,...)
            PageBase page = (PageBase)container.Parent.Page;
            PageData currentPage = page.CurrentPage;
            int horizontalLinePosition = 0;
            if (currentPage.Property.Exists("ProcessMapHorizontalLinePosition"))
            {
                // A missing or unparsable value leaves the position at 0.
                try { horizontalLinePosition = int.Parse(currentPage["ProcessMapHorizontalLinePosition"].ToString()); }
                catch { }
            }
            int verticalLinePosition = 0;
            if (currentPage.Property.Exists("ProcessMapVerticalLinePosition"))
            {
                try { verticalLinePosition = int.Parse(currentPage["ProcessMapVerticalLinePosition"].ToString()); }
                catch { }
            }

			var url = PropertyProcessMapControlUtil.CreateProcessMapEditorUrl(page.CurrentPageLink.ID, page.CurrentPage.ParentLink.ID, GetFolderId(page), newIdentifier, verticalLinePosition, horizontalLinePosition, GetCurrentUserLanguage());


			var licenseCheckSuccessfull = true;
			var licenseErrorMessage = "";
			
			try
			{
				// A failed license check does not block editing; its message is shown in red below
				// the buttons.
				LicenseRuntime.ValidateLicense();
			}
			catch (Exception ex)
			{
				licenseErrorMessage = ex.Message;
				licenseCheckSuccessfull = false;
			}			


			// Launch passes the names of anchors from any rich text editors on the page to the
			// editor URL, opens the editor window and points the hidden field at the working copy.
			// Delete empties the hidden field, which ApplyEditChanges turns into an empty value.
			var script = @"<script type=""text/javascript"">
			function " + container.ClientID + @"launch(){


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
                    acnhorsParam = '&anchors=' +anchors;
                }

				window.open('" + url + @"' + acnhorsParam,'ProcessMap','width=10,height=10');

				var button = document.getElementById('" + _hiData.ClientID + @"');
				button.value = '" + newIdentifier + @"';
			}
			function " + container.ClientID + @"delete(btn){
				var button = document.getElementById('" + _hiData.ClientID + @"');
				button.value = '';
				btn.disabled = true;
			}
			</script>";

            container.Controls.Add(new LiteralControl(script));

            string launchButton = @"<input type='button' value=""" + EPLang.TranslateFallback("/ProcessMapExtension/Edit/EditProcessMap", "Edit process map") + @""" onclick=""javascript:" + container.ClientID + @"launch();"" >";
			container.Controls.Add(new LiteralControl(launchButton));

			string deleteButton = @"&nbsp;<input type='button' value=""" + EPLang.TranslateFallback("/ProcessMapExtension/Edit/Delete", "Delete") + @""" onclick=""javascript:" + container.ClientID + @"delete(this);"" ";
			
			// With no stored map there is nothing to delete.
			if (string.IsNullOrEmpty(identifier))
			{
				deleteButton += " disabled=\"disabled\"";
			}

			deleteButton += ">";
			container.Controls.Add(new LiteralControl(deleteButton));

			
			if (!licenseCheckSuccessfull)
			{
				string licenseLabel = @"<div style=""color:Red;"">License Error: " + licenseErrorMessage + @"</div>";
				container.Controls.Add(new LiteralControl(licenseLabel));
			}


            //add updating of friendlyname property after manually editing the control (entering the file by using external tools)
			container.Controls.Add(CreateCustomParseValidator(ApplyEditChanges));
		}

		/// <summary>
		/// Runs on postback as the validator's handler and reads the hidden field's posted value.
		/// </summary>
		private void ApplyEditChanges(object source, ServerValidateEventArgs valArgs)
		{
			DirectoryInfo dir = new DirectoryInfo(DataService.Instance.ProcessMapXmlDataPath);

			//use context file when the value is not empty
			if (!String.IsNullOrEmpty((_hiData.Text.Trim())))
			{
				FileInfo file = new FileInfo(dir.FullName + @"\" + _hiData.Text.Trim());
				if (!IsInDirectory(file, dir))
				{
					// A posted name resolving outside the data folder fails validation and leaves
					// Value unchanged.
					valArgs.IsValid = false;
					return;
				}
				// "temp__1a2b.xml" becomes "1a2b.xml", so an edited working copy replaces the
				// stored reference.
				_hiData.Text = file.Name.Replace(TempFilePrefix, "").Trim();
				file.MoveTo(dir.FullName + @"\" + _hiData.Text); //move to permanent file name
				valArgs.IsValid = true;
				
                //save frindly name
				string title = Drawer.GetMapText(DataService.Instance.LoadProcessMap(_hiData.Text));
				if (string.IsNullOrEmpty(_hiData.Text) && string.IsNullOrEmpty(title))
				{
                    this.Value = String.Empty;
                    
				}
				else 
				{
					//set 'fileName | friendlyname'
					this.Value = _hiData.Text + "| " + Drawer.GetMapText(DataService.Instance.LoadProcessMap(_hiData.Text));
				}
			}
			else
			{
				this.Value = String.Empty;
			}

			//clean all old temp files
			FileInfo[] files = dir.GetFiles(TempFilePrefix + "*.xml");
			foreach (var file in files)
			{
				if (file.CreationTime.AddDays(1) < DateTime.Now)
				{
					file.Delete();
				}
			}
		}

		/// <summary>
		/// Compares case-insensitively with the folder path stripped of trailing separators, so a
		/// file in a subfolder or outside the folder fails.
		/// </summary>
		private static bool IsInDirectory(FileInfo file, DirectoryInfo dir)
		{
			string dirPath = dir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			return string.Equals(file.DirectoryName, dirPath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Null when the page has no PageFolderID number property or it holds no value.
		/// </summary>
		private Int32? GetFolderId(PageBase page)
		{
			Int32? folderId = null;
			if (page.CurrentPage.Property != null)
			{
				if (page.CurrentPage.Property["PageFolderID"] is PropertyNumber folderProperty)
					if (folderProperty.Value != null)
						folderId = Beldavia.StringUtil.ToInt(folderProperty.Value.ToString());
			}

			return folderId;
		}

		private string GetCurrentUserLanguage()
		{
			// The current user's language wins; otherwise the configured "EPsLanguage" value is
			// used.
			if (!string.IsNullOrEmpty(CurrentUserSid.Language))
			{
				return CurrentUserSid.Language;
			}

			return EPConfig["EPsLanguage"] as string;
		}

		/// <summary>
		/// Loaded again from the current principal's SID on each access.
		/// </summary>
		private static UserSid CurrentUserSid => UserSid.Load(EPiServer.Security.UnifiedPrincipal.Current.Sid);
    }
}
