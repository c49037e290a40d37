/*
 * Drives the EPiServer 6 example site over HTTP, as editors' browsers and the desktop client
 * would, and checks the plug-in's pages, files and SOAP service. Site6 starts the site once, and
 * xUnit shares that instance with every test in the Site6 collection, so those tests run one at a
 * time against the same data folders. LaunchUrl, Soap and the cookie check are public static and
 * are also called by the EPiServer 4 tests. A typical test signs in a fresh browser, opens or
 * posts an edit page, and compares the stored property cell and the files under _xml.
 */
using System;
using System.Collections.Generic;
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
    /// xUnit creates this once for the collection, and its constructor starts the version-6 site.
    /// </summary>
    public class Site6 : ExampleSite { public Site6() : base(6) { Start(); } }

    [CollectionDefinition("Site6")]
    public class Site6Collection : ICollectionFixture<Site6> { }

    /// <summary>The EPiServer 6 plug-in (003) in its example site, driven over HTTP as editors and the client drive it.</summary>
    [Collection("Site6")]
    public class EPiServer6Tests
    {
        private const string Ext = "/Extensions/ProcessMapExtension/", Edit = "/ui/edit/EditPage.aspx?epslanguage=en&id=";
        private readonly Site6 _site;
        private readonly string _data, _xml;

        public EPiServer6Tests(Site6 site)
        {
            _site = site;
            // _data is the plug-in's data folder on disk; _xml, inside it, holds the map XML
            // files.
            _data = site.Folder + Ext + "ProcessMapData/";
            _xml = _data + "ProcessMap_XMLDefinitions/";
        }

        /// <summary>
        /// Each call returns a new signed-in browser, so each test has its own cookies.
        /// </summary>
        public static ExampleSite Editor() { var b = new ExampleSite(6); b.SignIn(); return b; }

        /// <summary>The client launch URL that the edit page opens.</summary>
        public static string LaunchUrl(string editPage) => Regex.Match(editPage, @"window\.open\('([^']+)'").Groups[1].Value;

        /// <summary>
        /// Parses the query of an absolute URL; the Uri constructor throws for a relative one.
        /// </summary>
        private static System.Collections.Specialized.NameValueCollection Query(string url) => HttpUtility.ParseQueryString(new Uri(url).Query);

        /// <summary>
        /// Builds a form with only the ProcessMap field set to value.
        /// </summary>
        private static Dictionary<string, string> Map(string value) => new Dictionary<string, string> { { "ProcessMap", value } };

        /// <summary>
        /// Reads the first stored cell after the ProcessMap header, HTML-decoded; the result is
        /// empty when no cell matches.
        /// </summary>
        private static string Stored(string editPage) => HttpUtility.HtmlDecode(Regex.Match(editPage, "<th>ProcessMap</th>.*?<td class=\"stored\">(.*?)</td>", RegexOptions.Singleline).Groups[1].Value);

        /// <summary>
        /// Wraps args, unescaped, in a SOAP 1.1 envelope whose operation element is in the
        /// urn:ProcessMap namespace, and posts it as text/xml to the plug-in's DataService.asmx.
        /// The caller's headers come first and the SOAPAction header is appended, so an
        /// Authorization header can be added. Callers must escape any XML they pass as text.
        /// </summary>
        public static string Soap(ExampleSite b, string operation, string args = "", params string[] headers) =>
            b.Send(Ext + "DataService.asmx", "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><"
                + operation + " xmlns=\"urn:ProcessMap\">" + args + "</" + operation + "></soap:Body></soap:Envelope>", "text/xml; charset=utf-8",
                headers.Concat(new[] { "SOAPAction: \"urn:ProcessMap/" + operation + "\"" }).ToArray());

        /// <summary>The link editor tab that b opened set no cookie but the forms sign-in cookie it is handed (here other's).</summary>
        public static void AssertTabSetsOnlyTheSignInCookie(ExampleSite b, ExampleSite other)
        {
            // Opening the tab with cookieName LinkEditorOpener must not have set that cookie on b.
            Assert.Null(b.Cookies.GetCookies(new Uri(ExampleSite.Url))["LinkEditorOpener"]);
            string login = other.Cookies.GetCookies(new Uri(ExampleSite.Url))[".EPiServerLogin"].Value;
            // The other browser's login cookie value is URL-encoded so none of its characters are
            // read as query syntax. Afterwards b must hold exactly that value.
            b.Get("/ui/edit/LinkEditor.aspx?cookieName=.EPiServerLogin&cookieValue=" + HttpUtility.UrlEncode(login) + "&url=%2Fdoc.pdf");
            Assert.Equal(login, b.Cookies.GetCookies(new Uri(ExampleSite.Url))[".EPiServerLogin"].Value);
        }

        [Fact]
        public void StartUp_CopiesSymbolFilesAndDocumentTypeImagesIntoTemplateFolder()
        {
            ExampleSite.AssertTemplatesCopied(_data + "Templates/");
        }

        [Fact]
        public void View_ShowsTheMapImageWithItsClickableAreasAndHeaderTagsOnce_ADraftThePendingImage()
        {
            var b = new ExampleSite(6);
            string html = b.Get("/templates/PageProcessMap.aspx?id=3");
            // Group 1 is the usemap name and group 2 the image address. The map element with that
            // name must link an area to page 4.
            Match img = Regex.Match(html, "<img usemap=\"#([^\"]+)\" src=\"([^\"]+)\"");
            Assert.Equal(Ext + "ProcessMapData/Published/order.png", img.Groups[2].Value);
            Assert.Matches("<map name=\"" + img.Groups[1].Value + "\"[^>]*><area [^>]*href=\"/templates/PageProcessMap.aspx\\?id=4\"", html);
            // Assert.Single on the match collections: the stylesheet and script tags each appear
            // exactly once.
            Assert.Single(Regex.Matches(html, "<link id=\"ProcessMapCss\" href=\"" + Ext + "ProcessMap.css\""));
            Assert.Single(Regex.Matches(html, "<script id=\"ProcessMapScript\" type=\"text/javascript\" src=\"" + Ext + "ProcessMap.js\""));
            b.Get(img.Groups[2].Value);
            Assert.Equal(200, b.Status);
            // Page 4 is a draft, so its view points into Pending instead of Published.
            Assert.Matches("<img [^>]*src=\"" + Ext + "ProcessMapData/Pending/[^\"]+.png\"", b.Get("/templates/PageProcessMap.aspx?id=4"));
        }

        [Fact]
        public void Edit_LaunchUrlCarriesEveryParameter_WithLicenceErrorLine_OnATemporaryCopy()
        {
            ExampleSite b = Editor();
            string html = b.Get(Edit + 3), url = LaunchUrl(html);
            var q = Query(url);
            Assert.StartsWith("http://127.0.0.1" + Ext + "Client/ProcessMap.Client.application?", url);
            // The nine query values joined by spaces, in the order listed: server URL, page 3,
            // parent 2, folder 103, language, vertical 20, horizontal 40, the login cookie's name,
            // and this browser's current value for it. A missing key yields null, which
            // string.Join writes as empty.
            Assert.Equal("http://127.0.0.1" + Ext + " 3 2 103 en-US 20 40 .EPiServerLogin " + b.Cookies.GetCookies(new Uri(ExampleSite.Url))[".EPiServerLogin"].Value,
                string.Join(" ", new[] { "serverUrl", "epiPageId", "epiParentPageId", "epiFolderId", "language", "verticalline", "horizontalline", "cookieName", "cookieValue" }.Select(k => q[k])));
            // The launch names a temporary copy, prefixed temp__, whose text equals order.xml.
            Assert.StartsWith("temp__", q["itemName"]);
            Assert.Equal(File.ReadAllText(_xml + "order.xml"), File.ReadAllText(_xml + q["itemName"]));
            Assert.Contains("value=\"Edit process map\"", html);
            Assert.Contains("<div style=\"color:Red;\">License Error: ", html);
        }

        [Fact]
        public void Save_MakesTheTempFilePermanent_AndStoresFileAndMapTextWithoutPipes()
        {
            ExampleSite b = Editor();
            string temp = Query(LaunchUrl(b.Get(Edit + 4)))["itemName"], file = temp.Substring("temp__".Length);
            // The item text Pack|ed contains a bar, which is the separator between file name and
            // map text in the stored value.
            Soap(b, "SaveProcessMap", "<identifier>" + temp + "</identifier><xmlDefinition>" + SecurityElement.Escape(
                "<ProcessMap><Item Id=\"1\" X=\"1\" Y=\"1\" Width=\"9\" Height=\"9\">Pack|ed</Item><Item Id=\"2\" X=\"20\" Y=\"1\" Width=\"9\" Height=\"9\">Ship</Item></ProcessMap>") + "</xmlDefinition>");
            Assert.Equal(200, b.Status);
            // The stored value is the permanent name, a bar, then the item texts with the bar
            // removed: Packed Ship.
            Assert.Equal(file + "| Packed Ship", Stored(b.PostBack(Edit + 4, Map(temp), "SaveButton")));
            Assert.True(File.Exists(_xml + file));
            Assert.False(File.Exists(_xml + temp));
        }

        [Fact]
        public void Save_TempNameOutsideTheDataFolder_IsNeitherMovedNorStored()
        {
            // Copy overwrites, so a rerun does not fail on an existing outside.xml.
            File.Copy(_xml + "order.xml", _data + "outside.xml", true);
            // The posted name has parent-folder steps after temp__. It is stored as posted,
            // outside.xml stays where it is, and no outside.xml appears in _xml.
            string value = Stored(Editor().PostBack(Edit + 6, Map("temp__/../../outside.xml"), "SaveButton"));
            Assert.Equal("temp__/../../outside.xml", value);
            Assert.True(File.Exists(_data + "outside.xml"));
            Assert.False(File.Exists(_xml + "outside.xml"));
        }

        [Fact]
        public void View_AfterTheDeleteButtonBlankedTheMap_RendersNoImage()
        {
            ExampleSite b = Editor();
            // Page 6 is published with a single space as its value. Its R2 view must still render
            // with status 200, the heading and no image.
            b.PostBack(Edit + 6, Map(" "), "PublishButton");
            string html = b.Get("/templates/PageProcessMapR2.aspx?id=6");
            Assert.Equal(200, b.Status);
            Assert.Contains("<h1>Inspection</h1>", html);
            Assert.DoesNotContain("<img", html);
        }

        [Fact]
        public void Copy_GivesTheCopysMapItsOwnFile_WhichDeletingTheCopyDeletesAlone()
        {
            ExampleSite b = Editor();
            string value = Stored(b.PostBack(Edit + 3, null, "CopyButton"));
            // The file name ends at the first bar. A value without a bar makes IndexOf return -1
            // and Substring throw.
            string file = value.Substring(0, value.IndexOf('|'));
            Assert.NotEqual("order.xml", file);
            Assert.Contains("Order received", value);
            Assert.Equal(File.ReadAllText(_xml + "order.xml"), File.ReadAllText(_xml + file));
            // Delete goes to the page b was left on after the copy, so order.xml must survive.
            b.PostBack(b.Address.PathAndQuery, null, "DeleteButton");
            Assert.False(File.Exists(_xml + file));
            Assert.True(File.Exists(_xml + "order.xml"));
        }

        [Fact]
        public void Delete_RemovesTheMapFilesOfItsLanguagesVersionsAndChildren()
        {
            try
            {
                ExampleSite b = Editor();
                // The Swedish R2 view comes first, and the next line checks that its published
                // image then exists.
                b.Get("/templates/PageProcessMapR2.aspx?id=5&epslanguage=sv");
                Assert.True(File.Exists(_data + "Published/quality-sv.png"));
                b.PostBack(Edit + 5, null, "DeleteButton");
                // Page 5 takes both language maps, its child's map, an older version's map and the
                // Swedish image with it. The file name serves as the failure message.
                foreach (string gone in new[] { "quality.xml", "quality-sv.xml", "inspection.xml", "inspection-old.xml", "../Published/quality-sv.png" })
                    Assert.False(File.Exists(_xml + gone), gone);
                Assert.True(File.Exists(_xml + "order.xml"));
            }
            finally
            {
                // Start runs again whatever happened, because the deleted files belong to the site
                // the collection shares.
                _site.Start();
            }
        }

        [Fact]
        public void LinkEditorTab_ShowsThePageOrFileOfTheLink_AndTheActionFrameCallsBackOnlyANamedFunction()
        {
            ExampleSite b = Editor();
            string tab = "/ui/edit/LinkEditor.aspx?cookieName=LinkEditorOpener&cookieValue=start&url=";
            string html = b.Get(tab + HttpUtility.UrlEncode("/templates/PageProcessMap.aspx?id=3"));
            Assert.Contains("<legend>EPiServer</legend>", html);
            Assert.Contains("'Order process [3]';EPiServerBrowser_ValueInput('/templates/PageProcessMap.aspx?id=3')", html);
            AssertTabSetsOnlyTheSignInCookie(b, Editor());
            Assert.Contains("getElementById('uploadTargetInput').value = '/doc.pdf'", b.Get(tab + "%2Fdoc.pdf"));
            // The frame resolves page 5 in Swedish to its R2 template address and writes that
            // address into the callback.
            string frame = Ext + "BeldaviaLinkEditor/LinkEditorActionFrame.aspx?pageid=5&pagelang=sv&callbackfunction=";
            Assert.Contains("callback( '/templates/PageProcessMapR2.aspx?id=5&epslanguage=sv' )", b.Get(frame + "EPiServerBrowser_ValueInput"));
            // A callbackfunction value that is not a plain function name, here alert(1), gets no
            // callback at all.
            Assert.DoesNotContain("callback(", b.Get(frame + HttpUtility.UrlEncode("alert(1)")));
        }

        [Fact]
        public void AdminMenuEntry_OpensTheClientOnTheStartPage_AndReportsAMissingDataFolder()
        {
            ExampleSite b = Editor();
            const string admin = Ext + "Client/OpenAdminClient.aspx";
            Assert.Contains("<a href=\"" + admin + "\">ProcessMap</a> (ActionWindow, AdminMenu)", b.Get("/"));
            string html = b.Get(admin);
            Assert.Contains("File paths: OK", html);
            // The launch href is HTML-encoded, so it is decoded before its query is parsed. The
            // query must hold no itemName, page 2, parent 1 and the login cookie's name.
            var q = Query(HttpUtility.HtmlDecode(Regex.Match(html, "id=\"launch\" href=\"([^\"]+)\"").Groups[1].Value));
            Assert.Equal(" 2 1 .EPiServerLogin", string.Join(" ", q["itemName"], q["epiPageId"], q["epiParentPageId"], q["cookieName"]));
            string config = File.ReadAllText(_site.Folder + "/web.config");
            try
            {
                // Inserts an XMLDataPath entry for a folder that does not exist. WhenItShows is
                // given Editor and the text that must appear.
                File.WriteAllText(_site.Folder + "/web.config", config.Replace("<appSettings>", "<appSettings><add key=\"XMLDataPath\" value=\"/nonexistent\" />"));
                Assert.Contains("File paths: The XMLDataPath folder of web.config does not exist;", ExampleSite.WhenItShows(Editor, admin, "File paths: The"));
            }
            finally
            {
                // The original web.config goes back, and the admin page is asked to show OK again
                // before later tests use the site.
                File.WriteAllText(_site.Folder + "/web.config", config);
                ExampleSite.WhenItShows(Editor, admin, "File paths: OK");
            }
        }

        [Fact]
        public void WebService_PingNeedsASignIn_GetPageCollectionListsThePublishedMaps()
        {
            var b = new ExampleSite(6);
            Soap(b, "Ping");
            Assert.Equal(401, b.Status);
            // Basic credentials for the editor account of site 6 turn the 401 into 200.
            Soap(b, "Ping", "", "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("editor:editor6")));
            Assert.Equal(200, b.Status);
            string pages = Soap(Editor(), "GetPageCollection");
            Assert.Contains("<FileName>order.xml</FileName>", pages);
            Assert.Contains("<Language>sv</Language><PropertyName>ProcessMap</PropertyName><PageName>Kvalitetshandbok</PageName><FileName>quality-sv.xml</FileName><BreadCrumb>ProcessMap example site (EPiServer 6)/</BreadCrumb>", pages);
            // Draft page 4's map, delivery.xml, is left out, while order.xml and the Swedish
            // quality map are listed.
            Assert.DoesNotContain("delivery.xml", pages);
        }
    }
}
