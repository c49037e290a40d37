using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace ProcessMap.Tests.Server
{
    /// <summary>
    /// The example site of one EPiServer version (examples/site.sh) on http://127.0.0.1/, and a browser on it that keeps
    /// its cookies. Fixture: <c>class Site6 : ExampleSite { public Site6() : base(6) { Start(); } }</c>; a new instance is a new browser.
    /// </summary>
    public class ExampleSite : IDisposable
    {
        public const string Url = "http://127.0.0.1";
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public readonly int Version;
        public readonly CookieContainer Cookies = new CookieContainer();

        /// <summary>HTTP status and final address (after redirects) of the last request.</summary>
        public int Status { get; private set; }
        public Uri Address { get; private set; }

        public ExampleSite(int version) { Version = version; }

        /// <summary>The site's physical folder (in PROCESSMAP_SITES, default /tmp, as site.sh lays it).</summary>
        public string Folder => Path.Combine(Environment.GetEnvironmentVariable("PROCESSMAP_SITES") ?? "/tmp", "processmap-site" + Version);

        /// <summary>Lays the site anew and starts it, stopping any running one; call again to reset it.</summary>
        public ExampleSite Start()
        {
            if (Script("") != 0) throw new InvalidOperationException("examples/site.sh " + Version + " failed; see " + Folder + "/run/");
            return this;
        }

        /// <summary>
        /// The page once it contains expected, asked for by a new browser each time for up to 30 s (a changed
        /// web.config restarts the application, which ends sign-ins).
        /// </summary>
        public static string WhenItShows(Func<ExampleSite> browser, string path, string expected)
        {
            string html = "";
            for (int i = 0; i < 60 && !html.Contains(expected); i++, System.Threading.Thread.Sleep(500))
                try { html = browser().Get(path); } catch (WebException) { }
            return html;
        }

        /// <summary>Asserts that start-up wrote the embedded symbol files and document type images into the templates folder.</summary>
        public static void AssertTemplatesCopied(string templates)
        {
            foreach (string kind in new[] { "Symbols", "DocumentTypeImages" })
                foreach (string resource in Directory.GetFiles(Root + "/ProcessMap.Server/Resources/" + kind))
                    Xunit.Assert.Equal(File.ReadAllBytes(resource), File.ReadAllBytes(templates + (kind == "Symbols" ? "" : kind + "/") + Path.GetFileName(resource)));
        }

        public void Dispose()
        {
            Script(" stop");
        }

        private int Script(string args)
        {
            using (Process process = Process.Start(new ProcessStartInfo("bash", "examples/site.sh " + Version + args) { WorkingDirectory = Root, UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string FindRoot(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "ProcessMap.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/')) ?? throw new DirectoryNotFoundException("ProcessMap.sln");
            return dir;
        }

        public string Get(string path) => Send(path, null, null);

        public string Post(string path, IDictionary<string, string> fields) =>
            Send(path, string.Join("&", fields.Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value))), "application/x-www-form-urlencoded");

        /// <summary>GET when body is null, else POST; headers as "Name: value". Follows redirects, never throws on an error status.</summary>
        public string Send(string path, string body, string contentType, params string[] headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : Url + path);
            request.CookieContainer = Cookies;
            request.Timeout = 120000;
            foreach (string header in headers) request.Headers.Add(header);
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = contentType;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Status = (int)response.StatusCode;
                Address = response.ResponseUri;
                return reader.ReadToEnd();
            }
        }

        /// <summary>Signs in through the host's forms page (default admin / admin + version).</summary>
        public string SignIn(string user = "admin", string password = null) =>
            PostBack("/ui/Login.aspx", new Dictionary<string, string> { { "UserName", user }, { "Password", password ?? "admin" + Version } }, "SignInButton");

        /// <summary>
        /// Gets the page and posts its form back as a browser does: its inputs (checked boxes only), text areas
        /// and selects as rendered, the overrides (a key names a field or ends its name after "$") and the button.
        /// </summary>
        public string PostBack(string path, IDictionary<string, string> overrides, string button)
        {
            var fields = new Dictionary<string, string>();
            var buttons = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(Get(path), @"<(input|textarea|select)\b([^>]*)>(?:(.*?)</\1>)?", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                var a = new Dictionary<string, string>();
                foreach (Match x in Regex.Matches(m.Groups[2].Value, @"([\w-]+)\s*=\s*(?:""([^""]*)""|'([^']*)')"))
                    a[x.Groups[1].Value.ToLowerInvariant()] = HttpUtility.HtmlDecode(x.Groups[2].Value + x.Groups[3].Value);
                if (!a.TryGetValue("name", out string name)) continue;
                a.TryGetValue("type", out string type);
                a.TryGetValue("value", out string value);
                string tag = m.Groups[1].Value.ToLowerInvariant(), inner = m.Groups[3].Value;
                if (tag == "textarea") fields[name] = HttpUtility.HtmlDecode(inner.TrimStart('\r', '\n'));
                else if (tag == "select")
                {
                    var options = Regex.Matches(inner, @"<option\b([^>]*)>", RegexOptions.IgnoreCase).Cast<Match>().Select(o => o.Groups[1].Value).ToList();
                    string option = options.FirstOrDefault(o => o.Contains("selected")) ?? options.FirstOrDefault();
                    if (option != null) fields[name] = HttpUtility.HtmlDecode(Regex.Match(option, @"value\s*=\s*[""']([^""']*)").Groups[1].Value);
                }
                else if (type == "submit" || type == "button" || type == "image") buttons[name] = value;
                else if ((type != "checkbox" && type != "radio") || a.ContainsKey("checked")) fields[name] = value ?? (type == "checkbox" ? "on" : "");
            }
            foreach (var o in (overrides ?? new Dictionary<string, string>()).Concat(button == null ? new Dictionary<string, string>() : buttons.Where(b => b.Key == button || b.Key.EndsWith("$" + button))))
                fields[fields.Keys.FirstOrDefault(k => k == o.Key || k.EndsWith("$" + o.Key)) ?? o.Key] = o.Value;
            return Post(path, fields);
        }
    }
}
