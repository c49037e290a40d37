using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using Meridium;
using ProcessMap.Client;
using ProcessMapEditor.Data;
using Xunit;

namespace ProcessMap.Tests.Client
{
    [Collection("Client")]
    public class ClientApplicationTests
    {
        // Nothing listens on port 1 of this machine, so every Ping there fails.
        private const string NowhereUrl = "http://127.0.0.1:1/Extensions/ProcessMapExtension";

        internal static void Launch(string query)
        {
            ClientApplication.QueryStringParameters = HttpUtility.ParseQueryString(query);
        }

        [Fact]
        public void StartedWithLaunchUrl_ReadsItsParametersAndSignsInWithTheCookie()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../001_ProcessMapClient/bin/Debug/net48/ProcessMap.Client.exe");
            string url = "http://127.0.0.1/Extensions/ProcessMapExtension/Client/ProcessMap.Client.application?serverUrl="
                + HttpUtility.UrlEncode(NowhereUrl) + "&itemName=temp__a.xml&language=sv-SE&epiPageId=12&cookieName=.ASPXAUTH&cookieValue=ABC";
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + url + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("3.0.0: " + NowhereUrl + " temp__a.xml page 12 signed in", output);
            }
        }

        [Fact]
        public void Initialize_SetsUiCultureAndBasePathFromTheLaunchParameters()
        {
            Launch("serverUrl=" + HttpUtility.UrlEncode(NowhereUrl) + "&language=sv-SE&epiPageId=12&anchors=top,middle");
            ClientApplication.Initialize();
            Assert.Equal("sv-SE", Thread.CurrentThread.CurrentUICulture.Name);
            Assert.Equal(NowhereUrl, DataFactory.ProcessMapBasePath);
            Assert.Equal(12, ClientApplication.PageId);
            Assert.Equal("serverUrl=" + NowhereUrl + "&language=sv-SE&epiPageId=12&anchors=top,middle", ClientApplication.CustomParameters);
        }

        [Fact]
        public void EmptyLanguageAndNonNumericPageId_FallBack()
        {
            Launch("serverUrl=" + HttpUtility.UrlEncode(NowhereUrl) + "&language=&epiPageId=abc");
            ClientApplication.Initialize();
            Assert.Equal("en", Thread.CurrentThread.CurrentUICulture.Name);
            Assert.Equal(0, ClientApplication.PageId);
        }

        [Fact]
        public void CookieValueWithoutCookieName_IsALaunchError()
        {
            Launch("serverUrl=" + HttpUtility.UrlEncode(NowhereUrl) + "&cookieValue=ABC");
            Assert.Throws<ArgumentException>(() => ClientApplication.SetupAuthentication());
        }

        [Fact]
        public void FailedPing_WithContextCurrent_GivesUpWithoutDialog()
        {
            Launch("serverUrl=" + HttpUtility.UrlEncode(NowhereUrl));
            using (new Context<EventArgs>(EventArgs.Empty))
            {
                Assert.False(ClientApplication.SetupAuthentication());
            }
            Assert.Empty(Application.OpenForms.Cast<Form>());
        }

        [Fact]
        public void FailedPing_PromptsUntilCancel_WithOkDisabledWhileUserNameIsEmpty()
        {
            Launch("serverUrl=" + HttpUtility.UrlEncode(NowhereUrl));
            DataFactory.Instance.FormsAuthenticateCookieValue = null;
            int prompts = 0;
            var okStates = new StringBuilder();
            bool result = true;
            System.Windows.Forms.Timer timer = null;
            EventHandler answer = (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form is LoginDialog && form.Visible);
                if (dialog == null) return;
                timer.Stop();
                prompts++;
                Control[] controls = dialog.Controls.Cast<Control>().ToArray();
                Button ok = (Button)controls.First(c => c.Name == "okButton");
                TextBox user = (TextBox)controls.First(c => c.Name == "usernameTextBox");
                okStates.Append(ok.Enabled ? "enabled " : "disabled ");
                if (prompts == 1)
                {
                    user.Text = "editor";
                    okStates.Append(ok.Enabled ? "enabled " : "disabled ");
                    ok.PerformClick();
                }
                else
                {
                    ((Button)controls.First(c => c.Name == "cancelButton")).PerformClick();
                }
                timer.Start();
            };
            var thread = new Thread(() =>
            {
                timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += answer;
                timer.Start(); result = ClientApplication.SetupAuthentication(); timer.Stop(); });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)));
            Assert.False(result);
            Assert.Equal(2, prompts);
            Assert.Equal("disabled enabled disabled ", okStates.ToString());
        }
    }
}
