/*
 * Drives the EPiServer 4 example site over HTTP and checks what its ProcessMap plug-in stores,
 * renders and deletes. Site4 starts the site once, and xUnit hands that instance to every test in
 * the Site4 collection, so those tests run one at a time against the same files. PlugInSiteTests
 * holds the checks common to the plug-ins. Each test opens its own signed-in browser through
 * Editor, posts edit-page buttons, reads the stored property cell through Stored and inspects the
 * data folders on disk. The deleting and configuring tests call Start again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace ProcessMap.Tests.Server
{
    /// <summary>
    /// xUnit builds one of these per collection, and its constructor starts the version-4 site
    /// before any test uses it.
    /// </summary>
    public class Site4 : ExampleSite { public Site4() : base(4) { Start(); } }

    [CollectionDefinition("Site4")]
    public class Site4Collection : ICollectionFixture<Site4> { }

    /// <summary>The EPiServer 4 plug-in (002) in its example site (the tests in PlugInSiteTests).</summary>
    [Collection("Site4")]
    public class EPiServer4Tests : PlugInSiteTests
    {
        /// <summary>
        /// Hands the shared site to the base class, whose facts xUnit then runs here against
        /// version 4.
        /// </summary>
        public EPiServer4Tests(Site4 site) : base(site) { }

        [Fact]
        public void LinkEditorActionFrame_CallsBackWithThePagesAddress()
        {
            Assert.Contains("callback( '/Page.aspx\\u003fid\\u003d4\\u0026epslanguage\\u003den' )", Editor().Get(Ext + "BeldaviaLinkEditor/LinkEditorActionFrame.aspx?pageid=4&callbackfunction=F"));
        }

        [Fact]
        public void Save_NameOutsideTheDataFolder_FailsValidation_TheDeletedEmptyBoxRemovesTheMap()
        {
            // The file sits in Data, one level above Xml, so the posted name ../outside.xml points
            // at it.
            File.WriteAllText(Data + "outside.xml", "<ProcessMap />");
            string html = Save(6, "../outside.xml");
            Assert.Contains("The value of ProcessMap is not valid.", html);
            // The rejected save leaves page 6's stored value unchanged: the map file, a bar, then
            // the item texts joined by spaces.
            Assert.Equal("inspection.xml| Checklist Passed? Back to order", Stored(html));
            Assert.True(File.Exists(Data + "outside.xml"));
            ExampleSite b = Editor();
            // Publishing an empty value from a second browser clears the stored value, and the
            // page's view then has no image.
            Assert.Equal("", Stored(b.PostBack(Edit + 6, new Dictionary<string, string> { { "ProcessMap", "" } }, "PublishButton")));
            Assert.DoesNotContain("<img", b.Get("/Page.aspx?id=6"));
        }
    }

    /// <summary>What the EPiServer 4 and CMS 5 plug-ins do in their example sites (pages as in their content.xml).</summary>
    public abstract class PlugInSiteTests
    {
        protected const string Ext = "/Extensions/ProcessMapExtension/", Edit = "/ui/edit/EditPage.aspx?epslanguage=en&id=", Admin = Ext + "Client/OpenAdminClient.aspx";
        protected readonly ExampleSite Site;
        protected readonly string Data, Xml;

        protected PlugInSiteTests(ExampleSite site)
        {
            Site = site;
            // Data and Xml are folders on disk under the site's extension folder; Xml holds the
            // map XML files, including the temporary copies.
            Data = site.Folder + Ext + "ProcessMapData/";
            Xml = Data + "ProcessMap_XMLDefinitions/";
        }

        /// <summary>
        /// Each call returns a new signed-in browser with its own cookies, so tests share no
        /// session.
        /// </summary>
        protected ExampleSite Editor() { var b = new ExampleSite(Site.Version); b.SignIn(); return b; }

        /// <summary>
        /// Posts the ProcessMap field with the Save button to the page's edit address. Without b, a
        /// fresh signed-in browser is used.
        /// </summary>
        protected string Save(int page, string posted, ExampleSite b = null) => (b ?? Editor()).PostBack(Edit + page, new Dictionary<string, string> { { "ProcessMap", posted } }, "SaveButton");

        /// <summary>
        /// Takes the first stored cell after the ProcessMap header, across line breaks
        /// (Singleline), and HTML-decodes it. When nothing matches, Groups[1].Value is empty, so a
        /// missing cell reads the same as an empty value.
        /// </summary>
        protected static string Stored(string editPage) => HttpUtility.HtmlDecode(Regex.Match(editPage, "<th>ProcessMap</th>.*?<td class=\"stored\">(.*?)</td>", RegexOptions.Singleline).Groups[1].Value);

        /// <summary>
        /// Reads itemName, the temporary map copy, from the query of the client launch URL that the
        /// edit page opens.
        /// </summary>
        private static string ItemName(string editPage) => HttpUtility.ParseQueryString(new Uri(EPiServer6Tests.LaunchUrl(editPage)).Query)["itemName"];

        /// <summary>
        /// Lists the map files on disk minus those whose names contain temp__, so opening an edit
        /// page leaves the list unchanged.
        /// </summary>
        private string[] MapFiles => Directory.GetFiles(Xml).Where(f => !f.Contains("temp__")).ToArray();

        [Fact]
        public void StartUp_CopiesTheSymbolFiles()
        {
            // Each symbol file in the source resources must appear under Templates in the data
            // folder with the same text.
            foreach (string symbol in Directory.GetFiles(ExampleSite.Root + "/ProcessMap.Server/Resources/Symbols"))
                Assert.Equal(File.ReadAllText(symbol), File.ReadAllText(Data + "Templates/" + Path.GetFileName(symbol)));
        }

        [Fact]
        public void View_ShowsThePublishedImageWithItsAreas_ADraftThePendingImage()
        {
            var b = new ExampleSite(Site.Version);
            string html = b.Get("/Page.aspx?id=3");
            // Line breaks are removed because . does not cross them here. The \1 back-reference
            // requires the map's name to equal the image's usemap id.
            Assert.Matches("id=\"ProcessMapCss\".*<img usemap=\"#(\\w+)\" src=\"" + Ext + "ProcessMapData/Published/order.png\".*<map name=\"\\1\"", html.Replace("\n", ""));
            b.Get(Ext + "ProcessMapData/Published/order.png");
            Assert.Equal(200, b.Status);
            Assert.Contains("src=\"" + Ext + "ProcessMapData/Pending/delivery.png\"", b.Get("/Page.aspx?id=4"));
        }

        [Fact]
        public void Save_WithTheTemporaryFile_MakesItPermanentAndStoresFileAndMapText()
        {
            ExampleSite b = Editor();
            // Opening page 4's edit page makes a temporary copy. Removing the temp__ prefix gives
            // the permanent name; for example, temp__x.xml becomes x.xml.
            string html = b.Get(Edit + 4), temp = ItemName(html), file = temp.Substring("temp__".Length);
            Assert.Contains("License Error: No valid licence", html);
            Assert.Equal(File.ReadAllText(Xml + "delivery.xml"), File.ReadAllText(Xml + temp));
            // SaveProcessMap writes new XML into the temporary file. SecurityElement.Escape turns
            // that XML into element text, so it is not parsed as part of the envelope.
            EPiServer6Tests.Soap(b, "SaveProcessMap", "<identifier>" + temp + "</identifier><xmlDefinition>"
                + SecurityElement.Escape("<ProcessMap><Item>Pack</Item><Item>Ship</Item></ProcessMap>") + "</xmlDefinition>");
            Assert.Equal(file + "| Pack Ship", Stored(Save(4, temp, b)));
            Assert.True(File.Exists(Xml + file));
            Assert.False(File.Exists(Xml + temp));
        }

        [Fact]
        public void Copy_GivesTheCopysMapItsOwnFile_WhichDeletingTheCopyDeletesAlone()
        {
            ExampleSite b = Editor();
            string value = Stored(b.PostBack(Edit + 3, null, "CopyButton")), file = value.Split('|')[0];
            Assert.NotEqual("order.xml", file);
            Assert.Equal(file + "| Order received In stock? Deliver Quality check", value);
            Assert.Equal(File.ReadAllText(Xml + "order.xml"), File.ReadAllText(Xml + file));
            // Delete is posted to the address b was left on after the copy. Only the copy's file
            // may go; order.xml stays.
            b.PostBack(b.Address.PathAndQuery, null, "DeleteButton");
            Assert.False(File.Exists(Xml + file));
            Assert.True(File.Exists(Xml + "order.xml"));
        }

        [Fact]
        public void Copy_OfAPageWithoutMaps_LeavesItAlone()
        {
            // The lists before and after must match, so copying page 7 adds no map file.
            string[] before = MapFiles;
            string html = Editor().PostBack(Edit + 7, null, "CopyButton");
            Assert.Contains("Copy of page 7", html);
            Assert.Equal("", Stored(html));
            Assert.Equal(before, MapFiles);
        }

        [Fact]
        public void Edit_EmptyValue_DisablesDeleteAndSavesEmpty()
        {
            ExampleSite b = Editor();
            string html = b.Get(Edit + 7);
            // With an empty value, the Delete button is rendered disabled, and the temporary copy
            // opened for it is an empty file.
            Assert.Matches("value=\"Delete\" onclick=\"[^\"]*\" *disabled=\"disabled\"", html);
            Assert.Equal("", File.ReadAllText(Xml + ItemName(html)));
            html = b.PostBack(Edit + 7, null, "SaveButton");
            Assert.Contains("Saved as version", html);
            Assert.Equal("", Stored(html));
        }

        [Fact]
        public void Delete_RemovesTheMapFilesOfItsLanguagesVersionsAndChildren()
        {
            try
            {
                ExampleSite b = Editor();
                // The Swedish page is viewed before the delete; its published image is among the
                // files that must be gone afterwards.
                b.Get("/Page.aspx?id=5&epslanguage=sv");
                b.PostBack(Edit + 5, null, "DeleteButton");
                // Page 5 takes with it both language maps, its child's map, an older version's map
                // and the Swedish image. The file name serves as the failure message.
                foreach (string gone in new[] { "quality.xml", "quality-sv.xml", "inspection.xml", "inspection-old.xml", "../Published/quality-sv.png" })
                    Assert.False(File.Exists(Xml + gone), gone);
                Assert.True(File.Exists(Xml + "order.xml"));
            }
            finally
            {
                // Start runs again whatever the outcome, because the deleted files belong to the
                // site that the whole collection shares.
                Site.Start();
            }
        }

        [Fact]
        public void LinkEditorTab_ShowsThePageOrFileOfTheLink()
        {
            ExampleSite b = Editor();
            const string tab = "/ui/edit/LinkEditor.aspx?cookieName=LinkEditorOpener&cookieValue=start&url=";
            // The url parameter is the URL-encoded page address. For a page link, the tab shows
            // its page section and fills in the page name with its id.
            Assert.Contains("<legend>EPiServer</legend>", b.Get(tab + "%2FPage.aspx%3Fid%3D3"));
            Assert.Contains("('episerverPageNameTarget').value = 'Order process [3]';EPiServerBrowser_ValueInput(", b.Get(tab + "%2FPage.aspx%3Fid%3D3"));
            Assert.Contains("getElementById('uploadTargetInput').value = '/doc.pdf'", b.Get(tab + "%2Fdoc.pdf"));
            EPiServer6Tests.AssertTabSetsOnlyTheSignInCookie(b, Editor());
        }

        [Fact]
        public void AdminMenuEntry_OpensTheClientOnTheStartPage()
        {
            ExampleSite b = Editor();
            Assert.Contains("<a href=\"" + Admin + "\">ProcessMap</a> (ActionWindow, AdminMenu)", b.Get("/"));
            // The launch link names no map and starts on page 2, whose parent is 1. The ampersands
            // are HTML-encoded in the href.
            Assert.Matches("id=\"launch\" href=\"[^\"]+itemName=&amp;epiPageId=2&amp;epiParentPageId=1&amp;", b.Get(Admin));
        }

        [Fact]
        public void ValidateLicense_IsRefusedByTheLicenceRuntime()
        {
            Assert.Contains("Licence: No valid licence for ProcessMap", Editor().Get(Admin));
        }

        [Fact]
        public void CheckFilePaths_ReportsAMissingWebConfigFolder_AcceptsAnExistingOne()
        {
            string config = File.ReadAllText(Site.Folder + "/web.config");
            // Each call adds one appSettings entry to the text read once before, so entries do not
            // pile up. It then asks WhenItShows for the admin page carrying the expected
            // file-paths line, passing the Editor method rather than a browser.
            Action<string, string, string> adminWith = (key, path, expected) =>
            {
                File.WriteAllText(Site.Folder + "/web.config", config.Replace("<appSettings>", "<appSettings><add key=\"" + key + "\" value=\"" + path + "\" />"));
                Assert.Contains("File paths: " + expected, ExampleSite.WhenItShows(Editor, Admin, "File paths: " + expected));
            };
            try
            {
                adminWith("XMLDataPath", "/nonexistent", "The XMLDataPath folder of web.config does not exist;");
                adminWith("XMLDataPath", Xml.TrimEnd('/'), "OK");
                adminWith("PublishedVirtualDir", "/no-such-dir", "The PublishedVirtualDir of web.config does not match the published folder.");
                adminWith("PublishedVirtualDir", Ext + "ProcessMapData/Published", "OK");
            }
            finally
            {
                // Start runs again, as in the fixture, even when an assertion failed.
                Site.Start();
            }
        }

        [Fact]
        public void WebService_PingNeedsASignIn_TheOperationsServeTheSitesMaps()
        {
            var b = new ExampleSite(Site.Version);
            EPiServer6Tests.Soap(b, "Ping");
            Assert.Equal(401, b.Status);
            // Without credentials Ping gets 401. Basic credentials built from the site's version
            // number turn that into 200.
            EPiServer6Tests.Soap(b, "Ping", "", "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("editor:editor" + Site.Version)));
            Assert.Equal(200, b.Status);
            b = Editor();
            string pages = EPiServer6Tests.Soap(b, "GetPageCollection");
            Assert.Contains("<PageName>Kvalitetshandbok</PageName><FileName>quality-sv.xml</FileName><BreadCrumb>ProcessMap example site", pages);
            Assert.Matches("<PageName>Inspektion</PageName><FileName>inspection.xml</FileName><BreadCrumb>ProcessMap example site [^<]+/Kvalitetshandbok/</BreadCrumb>", pages);
            Assert.Contains("<string>en</string><string>sv</string>", EPiServer6Tests.Soap(b, "GetAllLanguages"));
        }

        [Fact]
        public void Client_StartedWithTheEditPagesLaunchUrl_SignsIn()
        {
            string exe = ExampleSite.Root + "/001_ProcessMapClient/bin/Debug/net48/ProcessMap.Client.exe", url = EPiServer6Tests.LaunchUrl(Editor().Get(Edit + 3));
            using (Process client = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + url + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to its end before WaitForExit, so a full output pipe
                // cannot keep the client from exiting.
                string output = client.StandardOutput.ReadToEnd();
                client.WaitForExit();
                Assert.Equal(0, client.ExitCode);
                Assert.EndsWith("page 3 signed in", output.Trim());
            }
        }
    }
}
