/*
 * Drives the EPiServer 7 example site over HTTP the way editors, the edit shell and the desktop
 * client do. It covers the REST store that hands out launch URLs, saving and copying maps, the
 * plug-in's SOAP service, and the Test.aspx and SearchTest.aspx listing pages. Site7 starts the
 * site once, and xUnit shares it with every test in the Site7 collection, so those tests run one
 * at a time over the same folders. Rows turns a listing page into one string per table row, which
 * most assertions compare whole. Deleting tests call Start, and tests that edit web.config write
 * it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using Xunit;

namespace ProcessMap.Tests.Server
{
    /// <summary>
    /// xUnit creates this once for the collection, and its constructor starts the version-7 site.
    /// </summary>
    public class Site7 : ExampleSite { public Site7() : base(7) { Start(); } }

    [CollectionDefinition("Site7")]
    public class Site7Collection : ICollectionFixture<Site7> { }

    /// <summary>The EPiServer 7 plug-in (004) in its example site, driven over HTTP as editors, the shell and the client drive it.</summary>
    [Collection("Site7")]
    public class EPiServer7Tests
    {
        /// <summary>
        /// Site is the row the listing pages give for the start page, id 2. It ends every page's
        /// list of ancestor rows.
        /// </summary>
        private const string Ext = "/Plugins/ProcessMap/", Edit = "/ui/edit/EditPage.aspx?epslanguage=en&id=", Site = "2 ProcessMap example site (EPiServer 7)";
        /// <summary>
        /// Asks the plug-in's REST store for a launch URL for page 3's map order.xml, with parent
        /// 2, folder 103 and both line values 0.
        /// </summary>
        private const string Store = "/ui/stores/processmapdataservicestore/?oldIdentifier=order.xml&pageId=3&parentPageId=2&folderId=103&vertLine=0&horizLine=0";
        private readonly Site7 _site;
        private readonly string _data, _xml;

        public EPiServer7Tests(Site7 site)
        {
            _site = site;
            _data = site.Folder + Ext + "ProcessMapData/";
            _xml = _data + "ProcessMap_XMLDefinitions/";
        }

        private static ExampleSite Editor() { var b = new ExampleSite(7); b.SignIn(); return b; }

        /// <summary>The launch URL that the REST store gives the shell's editor (a JSON string).</summary>
        private static string LaunchUrl(ExampleSite b) => Regex.Unescape(b.Get(Store).Trim('"'));

        private static string ItemName(string url) => HttpUtility.ParseQueryString(new Uri(url).Query)["itemName"];

        /// <summary>The rows of Test.aspx or SearchTest.aspx, cells joined with " ".</summary>
        private static string[] Rows(string html) => Regex.Matches(html, "<tr><td>(.*?)</td></tr>").Cast<Match>()
            .Select(m => HttpUtility.HtmlDecode(Regex.Replace(m.Groups[1].Value.Replace("</td><td>", " "), "<[^>]+>", "")).Trim()).ToArray();

        /// <summary>
        /// Builds the same envelope as EPiServer6Tests.Soap, posted to this plug-in's own
        /// DataService.asmx path.
        /// </summary>
        private static string Soap(ExampleSite b, string operation, string args = "", params string[] headers) =>
            b.Send(Ext + "DataService.asmx", "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><"
                + operation + " xmlns=\"urn:ProcessMap\">" + args + "</" + operation + "></soap:Body></soap:Envelope>", "text/xml; charset=utf-8",
                headers.Concat(new[] { "SOAPAction: \"urn:ProcessMap/" + operation + "\"" }).ToArray());

        /// <summary>
        /// Copies page 3 and reads the new page's id from the digits that follow "Edit Order
        /// process [" in the response. No match gives an empty string.
        /// </summary>
        private static string Copy(ExampleSite b) => Regex.Match(b.PostBack(Edit + 3, null, "CopyButton"), @"Edit Order process \[(\d+)_").Groups[1].Value;

        [Fact]
        public void StartUp_CopiesSymbolFilesAndDocumentTypeImagesIntoTheTemplateFolder()
        {
            ExampleSite.AssertTemplatesCopied(_data + "Templates/");
        }

        [Fact]
        public void View_ShowsTheMapWithItsAreasAndHeaderTagsOnce_ADraftThePendingImage()
        {
            var b = new ExampleSite(7);
            string html = b.Get("/templates/PageProcessMap.aspx?id=3");
            // The whole tag chain is fixed. The alt text holds the item texts joined by commas,
            // and the first area is a rectangle linking page 4.
            Assert.Contains("<img src=\"" + Ext + "ProcessMapData/Published/order.png\" alt=\"Order received, In stock?, Deliver, Quality check\" usemap=\"#ProcessMapProperty_ctl_Map\" />"
                + "<div id=\"ProcessMapProperty_ctl_Layer\" class=\"processMapLayer\"><map name=\"ProcessMapProperty_ctl_Map\" id=\"ProcessMapProperty_ctl_Map\"><area shape=\"rect\" coords=\"472,19,624,94\" href=\"/templates/PageProcessMap.aspx?id=4\"", html);
            // The stylesheet and script tags appear together exactly once.
            Assert.Single(Regex.Matches(html, "<link id=\"ProcessMapCss\" rel=\"stylesheet\" type=\"text/css\" href=\"" + Ext + "ProcessMap.css\" /><script id=\"ProcessMapScript\" type=\"text/javascript\" src=\"" + Ext + "ProcessMap.js\">"));
            b.Get(Ext + "ProcessMapData/Published/order.png");
            Assert.Equal(200, b.Status);
            Assert.Matches("<img src=\"" + Ext + "ProcessMapData/Pending/[^\"]+.png\"", b.Get("/templates/PageProcessMap.aspx?id=4"));
        }

        [Fact]
        public void EditorDescriptor_ConfiguresTheShellsEditorForThePage()
        {
            string html = HttpUtility.HtmlDecode(Editor().Get(Edit + 3));
            // After HTML-decoding, the editor's configuration is JSON inside the
            // data-configuration attribute. Its data path is _xml without the trailing slash.
            Assert.Contains("data-editor=\"processmap.editors.PropertyProcessMapEditor\" data-configuration=\"{\"editButtonString\":\"Edit process map\",\"deleteButtonString\":\"Delete\","
                + "\"deleteConfirmMessage\":\"Are you sure you want to delete this process map?\",\"processMapXmlDataPath\":\"" + _xml.TrimEnd('/')
                + "\",\"epiPageId\":\"3\",\"epiParentPageId\":\"2\",\"epiFolderId\":\"103\",\"verticalLine\":\"0\",\"horizontalLine\":\"0\"}\"", html);
        }

        [Fact]
        public void RestStore_GivesSignedInEditorsTheLaunchUrlOfATemporaryCopy()
        {
            ExampleSite b = Editor();
            string url = LaunchUrl(b);
            // serverUrl is escaped with Uri.EscapeDataString and followed by a temporary itemName.
            // The tail carries the page, folder, language, line and cookie values.
            Assert.StartsWith("http://127.0.0.1" + Ext + "Client/ProcessMap.Client.application?serverUrl=" + Uri.EscapeDataString("http://127.0.0.1" + Ext) + "&itemName=temp__", url);
            Assert.EndsWith("&epiPageId=3&epiParentPageId=2&epiFolderId=103&language=en-US&verticalline=0&horizontalline=0&cookieName=.EPiServerLogin&cookieValue="
                + Uri.EscapeDataString(b.Cookies.GetCookies(new Uri(ExampleSite.Url))[".EPiServerLogin"].Value), url);
            // The temporary copy's text equals order.xml, the oldIdentifier in Store.
            Assert.Equal(File.ReadAllText(_xml + "order.xml"), File.ReadAllText(_xml + ItemName(url)));
            var anonymous = new ExampleSite(7);
            // Without a sign-in, the store request ends on the login page.
            anonymous.Get(Store);
            Assert.Equal("/ui/Login.aspx", anonymous.Address.AbsolutePath);
        }

        [Fact]
        public void Save_MakesTheCopyPermanent_StoresItsMapText_AndRendersIt()
        {
            ExampleSite b = Editor();
            string temp = ItemName(LaunchUrl(b)), file = temp.Substring("temp__".Length);
            // HtmlEncode escapes the definition once, so the &amp; inside it survives and the item
            // reads Packed & sent. The bar in Pick|ed is dropped from the searchable text.
            Soap(b, "SaveProcessMap", "<identifier>" + temp + "</identifier><xmlDefinition>" + HttpUtility.HtmlEncode(
                "<ProcessMap><Item Id=\"1\" X=\"1\" Y=\"1\">Pick|ed</Item><Item Id=\"2\" X=\"50\" Y=\"1\">Packed &amp; sent</Item></ProcessMap>") + "</xmlDefinition>");
            // This plug-in names the field Property_ProcessMap, and the stored cell holds only the
            // permanent file name.
            Assert.Contains("<td class=\"stored\">" + file + "</td>", b.PostBack(Edit + 4, new Dictionary<string, string> { { "Property_ProcessMap", temp } }, "SaveButton"));
            Assert.False(File.Exists(_xml + temp));
            // Saving also publishes the map's image under Published, named after the XML file but
            // ending in .png.
            Assert.True(File.Exists(_data + "Published/" + file.Replace(".xml", ".png")));
            string found = b.Get("/SearchTest.aspx?search=Picked");
            Assert.Contains("<td>Picked Packed &amp; sent</td>", found);
            // Search finds the map by its text. The rows are the map file with its text, then page
            // 4, then the start page.
            Assert.Equal(new[] { file + " Picked Packed & sent", "4 Delivery process", Site }, Rows(found));
        }

        [Fact]
        public void Copy_GivesTheCopysMapItsOwnFile()
        {
            ExampleSite b = Editor();
            // The stored cell is read raw here, not decoded. The copy's page must hold its own
            // file with order.xml's text.
            string page = Copy(b), file = Regex.Match(b.Get(Edit + page), "<th>ProcessMap</th>.*?<td class=\"stored\">(.*?)</td>", RegexOptions.Singleline).Groups[1].Value;
            Assert.NotEqual("order.xml", file);
            Assert.Equal(File.ReadAllText(_xml + "order.xml"), File.ReadAllText(_xml + file));
            // Searching by that file name returns the copy's map, the copied page and the start
            // page.
            Assert.Equal(new[] { file + " Order received In stock? Deliver Quality check", page + " Order process", Site }, Rows(new ExampleSite(7).Get("/SearchTest.aspx?search=" + file)));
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
                // Besides the XML files and the Swedish image, the published HTML file next to
                // that image must also go.
                foreach (string gone in new[] { "quality.xml", "quality-sv.xml", "inspection.xml", "inspection-old.xml", "../Published/quality-sv.png", "../Published/quality-sv.html" })
                    Assert.False(File.Exists(_xml + gone), gone);
                Assert.True(File.Exists(_xml + "order.xml"));
            }
            finally
            {
                // Start runs again in every case, because the deleted files belong to the site the
                // collection shares.
                _site.Start();
            }
        }

        [Fact]
        public void TestPage_ListsTheRootFoldersAndThePagesFolder_OpensAFolder_AndListsPages()
        {
            var b = new ExampleSite(7);
            // Rows keeps only table rows written on one line. It joins cells with spaces, strips
            // tags and HTML-decodes the result. Here each row reads path, name, link and whether
            // it is a folder. For page 3 the site roots are listed plus its page folder 103.
            Assert.Equal(new[] { "/Global/ Global /Global/ True", "/Documents/ Documents /Documents/ True", "/PageFiles/103/ 103 /PageFiles/103/ True" }, Rows(b.Get("/Test.aspx?ownerContentId=3")));
            string folder = Regex.Match(b.Get("/Test.aspx"), "href='(Test.aspx\\?parentId=%2fGlobal%2f&type=File)'").Groups[1].Value;
            Assert.Equal(new[] { "/Global/Documents/ Documents /Global/Documents/ True", "/Global/Forms/ Forms /Global/Forms/ True" }, Rows(b.Get("/" + folder)));
            // Documents holds a single file; Single fails if there are none or several.
            string file = Rows(b.Get("/Test.aspx?parentId=%2fGlobal%2fDocuments%2f")).Single();
            // A file's link is a language-prefixed permanent link ending in .txt, and the row ends
            // in False because it is not a folder.
            Assert.Matches("^/Global/Documents/handbook.txt handbook.txt /en/link/[0-9a-f]{32}.txt False$", file);
            // The third space-separated field is that link, and fetching it returns the file's
            // text.
            Assert.StartsWith("Handbook", b.Get(file.Split(' ')[2]));
            // Pages under 2 list id, name, permanent link, True and the page type name.
            Assert.Contains("5 Quality handbook /link/00000005000000000000000000000000.aspx True EPiServer.Core.PageData", Rows(b.Get("/Test.aspx?type=page&parentId=2")));
            Assert.Contains("<h1>Quality handbook</h1>", b.Get("/link/00000005000000000000000000000000.aspx"));
        }

        [Fact]
        public void SearchTestPage_FindsAFileByName_APage_AndAMapByItsText()
        {
            var b = new ExampleSite(7);
            // A file search in page 3's folder returns the file row, then its folder row.
            Assert.Equal(new[] { "/PageFiles/103/picking-list.txt picking-list.txt", "/PageFiles/103/" }, Rows(b.Get("/SearchTest.aspx?ownerContentId=3&search=picking")));
            Assert.Equal(new[] { "6 Inspection", "5 Quality handbook", Site }, Rows(b.Get("/SearchTest.aspx?type=page&search=inspection")));
            // A plain search finds inspection.xml by its map text, followed by its page 6 and that
            // page's ancestors.
            Assert.Equal(new[] { "inspection.xml Checklist Passed? Back to order", "6 Inspection", "5 Quality handbook", Site }, Rows(b.Get("/SearchTest.aspx?search=passed")));
        }

        [Fact]
        public void WebService_PingNeedsASignIn_OperationsGoThroughThePluginsDataService()
        {
            var b = new ExampleSite(7);
            Soap(b, "Ping");
            Assert.Equal(401, b.Status);
            Soap(b, "Ping", "", "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("editor:editor7")));
            Assert.Equal(200, b.Status);
            ExampleSite editor = Editor();
            string pages = Soap(editor, "GetPageCollection");
            Assert.Contains("<Language>sv</Language><PropertyName>ProcessMap</PropertyName><PageName>Kvalitetshandbok</PageName><FileName>quality-sv.xml</FileName><BreadCrumb>ProcessMap example site (EPiServer 7)/</BreadCrumb>", pages);
            Assert.DoesNotContain("delivery.xml", pages);
            // Root.Value gathers all the text in the response, which must equal order.xml's text.
            // The file therefore travels as escaped text inside a single element.
            Assert.Equal(File.ReadAllText(_xml + "order.xml"), XDocument.Parse(Soap(editor, "LoadProcessMap", "<identifier>order.xml</identifier>")).Root.Value);
            Assert.Contains("<ImageUrl>" + Ext + "ProcessMapData/Published/quality.png</ImageUrl>", Soap(editor, "GetProcessMapImageData", "<identifier>quality.xml</identifier>"));
        }

        [Fact]
        public void AdminMenuEntry_OpensTheClientOnTheStartPage()
        {
            ExampleSite b = Editor();
            const string admin = Ext + "Client/OpenAdminClient.aspx";
            // This plug-in lists the entry under EditPanel instead of ActionWindow.
            Assert.Contains("<a href=\"" + admin + "\">ProcessMap</a> (EditPanel, AdminMenu)", b.Get("/"));
            var q = HttpUtility.ParseQueryString(new Uri(HttpUtility.HtmlDecode(Regex.Match(b.Get(admin), "id=\"launch\" href=\"([^\"]+)\"").Groups[1].Value)).Query);
            Assert.Equal(" 2 1 .EPiServerLogin", string.Join(" ", q["itemName"], q["epiPageId"], q["epiParentPageId"], q["cookieName"]));
        }

        [Fact]
        public void Client_StartedWithTheLaunchUrl_SignsInWithItsCookie()
        {
            string url = LaunchUrl(Editor());
            Assert.Contains("&cookieValue=", url);
            var start = new ProcessStartInfo("mono", "\"" + ExampleSite.Root + "/001_ProcessMapClient/bin/Debug/net48/ProcessMap.Client.exe\" \"" + url + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process client = Process.Start(start))
            {
                // The client gets a minute. If it is still running after that it is killed, and
                // the assertion fails.
                bool exited = client.WaitForExit(60000);
                if (!exited) client.Kill();
                Assert.True(exited && client.ExitCode == 0);
                // The output holds the server URL, the temporary map name and the signed-in page.
                Assert.Matches("http://127.0.0.1" + Ext + " temp__.*\\.xml page 3 signed in", client.StandardOutput.ReadToEnd());
            }
        }

        [Fact]
        public void InvalidVirtualPaths_ListAndFindNothing()
        {
            var b = new ExampleSite(7);
            // The encoded paths step out of Global, start with .., or end in a backslash. Each
            // must list nothing and find no web.config.
            foreach (string path in new[] { "%2fGlobal%2f..%2f", "..%2fbin%2f", "%2fGlobal%5c" })
            {
                Assert.Empty(Rows(b.Get("/Test.aspx?parentId=" + path)));
                Assert.Empty(Rows(b.Get("/SearchTest.aspx?search=" + path + "web.config")));
            }
        }

        [Fact]
        public void SearchSwitchedOff_FindsFilesOnlyByTheirPath()
        {
            string config = File.ReadAllText(_site.Folder + "/web.config");
            var b = new ExampleSite(7);
            try
            {
                // Switches searchActive off in web.config. A search by word then returns an empty
                // table body.
                File.WriteAllText(_site.Folder + "/web.config", config.Replace("\"searchActive\" value=\"true\"", "\"searchActive\" value=\"false\""));
                Assert.Contains("<tbody id=\"tbody\"></tbody>", ExampleSite.WhenItShows(() => b, "/SearchTest.aspx?search=handbook", "<tbody id=\"tbody\"></tbody>"));
                // A search for a full virtual path still finds the file as the first row.
                Assert.Equal("/Global/Documents/handbook.txt handbook.txt", Rows(b.Get("/SearchTest.aspx?search=%2fGlobal%2fDocuments%2fhandbook.txt"))[0]);
            }
            finally
            {
                // web.config is written back, and the word search must find handbook.txt again
                // before other tests run.
                File.WriteAllText(_site.Folder + "/web.config", config);
                Assert.Contains("handbook.txt", ExampleSite.WhenItShows(() => b, "/SearchTest.aspx?search=handbook", "handbook.txt"));
            }
        }

        [Fact]
        public void AValueWithoutAMapFile_OrARemovedMap_ShowsNoMap()
        {
            ExampleSite b = Editor();
            // Works on a copy of page 3, so the original map stays untouched.
            string page = Copy(b);
            // A missing file name, a value that is no .xml name, and a single space: each
            // publishes with status 200, and the page renders without an image.
            foreach (string value in new[] { "missing.xml", "no-map", " " })
            {
                b.PostBack(Edit + page, new Dictionary<string, string> { { "Property_ProcessMap", value } }, "PublishButton");
                Assert.Equal(200, b.Status);
                string html = b.Get("/templates/PageProcessMap.aspx?id=" + page);
                Assert.Contains("<h1>Order process</h1>", html);
                Assert.DoesNotContain("<img", html);
            }
        }
    }
}
