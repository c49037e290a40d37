using System;
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Beldavia.License;
using EPiServer.Core;
using EPiServer.Web.PropertyControls;
using ProcessMap.EPiServerCMS.Core;
using ProcessMap.EpiserverX.Common.Property;
using ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;
using ProcessMap.Server;
using ProcessMap.Server.Common;

namespace ProcessMap.EPiServerCMS.Property
{
	/// <summary>
	/// Shows the map image with its clickable areas, or in edit mode Edit and Delete buttons, the editor
	/// working on a temporary copy. CMS 5 has no saving-page handler: ApplyEditChanges makes the copy permanent.
	/// </summary>
	public class PropertyProcessMapControl : PropertyDataControl
	{
		private const string TempFilePrefix = "temp__";
		private TextBox _hiData;

		/// <summary>
		/// The value up to its first "|" ("a.xml| Start End" gives "a.xml").
		/// </summary>
		private string FileName
		{
			get { return (PropertyData.Value == null ? "" : PropertyData.ToString()).Split('|')[0].Trim(); }
		}

		public override void CreateDefaultControls()
		{
			var data = FileName.Length == 0 ? null
				: DataService.Instance.GetProcessMapImageData((CurrentPage.Status == VersionStatus.Published ? "published__" : "pending__") + FileName);
			if (data == null)
				return;
			var htmlMap = new HtmlMapHelper { MapName = ClientID + "_Map", OpenProcessMapName = ClientID + "_LoadProcessMap", UniqueLayerId = ClientID };
			var image = new Image { ImageUrl = data.ImageUrl, AlternateText = string.IsNullOrEmpty(data.AltText) ? BaseEPiUtil.Configuration.AltText : data.AltText, GenerateEmptyAlternateText = true };
			image.Attributes.Add("usemap", "#" + htmlMap.MapName);
			Controls.Add(image);
			Controls.Add(new LiteralControl(Drawer.FixHtml(data.Html, htmlMap)));
			PropertyProcessMapControlUtil.AddHeaderTags(Page.Header, BaseEPiUtil.Configuration.CssPath, BaseEPiUtil.ProcessMapExtensionVirtualDir);
		}

		public override void CreateEditControls()
		{
			string editText = LanguageManager.Instance.TranslateFallback("/ProcessMapExtension/Edit/EditProcessMap", "Edit process map");
			// The copy of the stored map (else an empty one) is named "temp__" + a new name.
			string folder = DataService.Instance.ProcessMapXmlDataPath, current = Path.Combine(folder, FileName);
			string copy = DataService.Instance.SaveProcessMap(null, IsInDataFolder(current) && File.Exists(current) ? File.ReadAllText(current) : "");
			File.Move(Path.Combine(folder, copy), Path.Combine(folder, TempFilePrefix + copy));
			copy = TempFilePrefix + copy;

			// The hidden box holds the stored name, the copy's once the editor is launched, " " after Delete.
			_hiData = new TextBox { ID = Name, Text = FileName };
			_hiData.Style.Add("display", "none");
			Controls.Add(_hiData);
			string url = PropertyProcessMapControlUtil.CreateProcessMapEditorUrl(CurrentPage.PageLink.ID, CurrentPage.ParentLink.ID, CurrentPage["PageFolderID"] as int?,
				copy, CurrentPage["ProcessMapVerticalLinePosition"] as int? ?? 0, CurrentPage["ProcessMapHorizontalLinePosition"] as int? ?? 0, null);
			string box = "document.getElementById('" + _hiData.ClientID + "')";
			Controls.Add(new LiteralControl("<script type=\"text/javascript\">\r\n"
				+ "function " + ClientID + "launch(){ EPi.PageLeaveCheck._pageChanged = true; window.open('" + url + "','ProcessMap','width=10,height=10'); " + box + ".value = '" + copy + "'; }\r\n"
				+ "function " + ClientID + "delete(btn){ " + box + ".value = ' '; btn.disabled = true; }\r\n</script>"
				+ "<input type='button' value=\"" + editText + "\" onclick=\"javascript:" + ClientID + "launch();\" />&nbsp;<input type='button' value=\""
				+ LanguageManager.Instance.TranslateFallback("/ProcessMapExtension/Edit/Delete", "Delete") + "\" onclick=\"javascript:" + ClientID + "delete(this);\""
				+ (FileName.Length == 0 ? " disabled=\"disabled\"" : "") + " />"));
			try
			{
				LicenseRuntime.ValidateLicense(null);
			}
			catch (Exception exc)
			{
				Controls.Add(new LiteralControl("<div style=\"color:Red;\">License Error: " + exc.Message + "</div>"));
			}
		}

		/// <summary>
		/// A posted copy in the data folder becomes the permanent file and the value "file.xml| map text";
		/// " " (Delete) clears the value; anything else leaves it. Copies older than a day are removed.
		/// </summary>
		public override void ApplyEditChanges()
		{
			string posted = _hiData.Text.Trim(), folder = DataService.Instance.ProcessMapXmlDataPath, path = Path.Combine(folder, posted);
			if (posted.Length == 0 && _hiData.Text.Length > 0)
			{
				SetValue(null);
			}
			else if (posted.StartsWith(TempFilePrefix) && IsInDataFolder(path) && File.Exists(path))
			{
				string fileName = new FileInfo(path).Name.Substring(TempFilePrefix.Length);
				File.Move(path, Path.Combine(folder, fileName));
				string mapText = Drawer.GetMapText(DataService.Instance.LoadProcessMap(fileName)).Replace("|", "");
				SetValue(mapText.Length == 0 ? fileName : fileName + "| " + mapText);
			}
			foreach (var old in new DirectoryInfo(folder).GetFiles(TempFilePrefix + "*.xml").Where(f => f.CreationTime.AddDays(1) < DateTime.Now))
				old.Delete();
		}

		/// <summary>
		/// True for a file directly in the data folder ("..\x.xml" is not).
		/// </summary>
		private static bool IsInDataFolder(string path)
		{
			string folder = new DirectoryInfo(DataService.Instance.ProcessMapXmlDataPath).FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			return string.Equals(new FileInfo(path).DirectoryName, folder, StringComparison.OrdinalIgnoreCase);
		}
	}
}
