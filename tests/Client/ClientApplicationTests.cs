using System;
using System.Globalization;
using System.Linq;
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
    /// <summary>
    /// Tests in this collection never run in parallel, because they share the static launch
    /// parameters of ClientApplication and change the culture of the running thread.
    /// </summary>
    [Collection("Client")]
    public class ClientApplicationTests
    {
        // Nothing listens on port 1 of this machine, so every Ping there fails.
        private const string NowhereUrl = "http://127.0.0.1:1/Extensions/ProcessMapExtension";

        /// <summary>
        /// Sets the static launch parameters as though the client had been started with this query
        /// string, so each test sets them before calling into ClientApplication.
        /// </summary>
        internal static void Launch(string query)
        {
            ClientApplication.QueryStringParameters = HttpUtility.ParseQueryString(query);
        }

        [Fact]
        public void Initialize_SetsUiCultureAndBasePathFromTheLaunchParameters()
        {
            Launch("serverUrl=" + HttpUtility.UrlEncode(NowhereUrl) + "&language=sv-SE&epiPageId=12&anchors=top,middle");
            ClientApplication.Initialize();
            Assert.Equal("sv-SE", Thread.CurrentThread.CurrentUICulture.Name);
            Assert.Equal(NowhereUrl, DataFactory.ProcessMapBasePath);
            Assert.Equal(12, ClientApplication.PageId);
            // CustomParameters is rebuilt from the parsed collection, so the comma in anchors
            // comes back encoded as %2c.
            Assert.Equal("serverUrl=" + HttpUtility.UrlEncode(NowhereUrl) + "&language=sv-SE&epiPageId=12&anchors=top%2cmiddle", ClientApplication.CustomParameters);
        }

        [Fact]
        public void EmptyLanguageAndNonNumericPageId_FallBack()
        {
            Launch("serverUrl=" + HttpUtility.UrlEncode(NowhereUrl) + "&language=&epiPageId=abc");
            ClientApplication.Initialize();
            // An empty language falls back to "en", and a page id that is not a number falls back
            // to 0.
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
            // No open forms shows that the failed Ping opened no login dialog while a Context was
            // current.
            Assert.Empty(Application.OpenForms.Cast<Form>());
        }

        [Fact]
        public void LoginDialog_EnablesOkOnlyWithAUserName()
        {
            var okStates = new StringBuilder();
            // PromptUserForCredentials blocks until its dialog closes. A WinForms timer on the
            // same STA thread fires inside that dialog's message loop, so it can find the dialog,
            // type into it and close it.
            var thread = new Thread(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (sender, e) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form is LoginDialog && form.Visible);
                    if (dialog == null) return;
                    timer.Stop();
                    Control[] controls = dialog.Controls.Cast<Control>().ToArray();
                    Button ok = (Button)controls.First(c => c.Name == "okButton");
                    okStates.Append(ok.Enabled + " ");
                    ((TextBox)controls.First(c => c.Name == "usernameTextBox")).Text = "editor";
                    // The recorded states before and after typing a user name must read "False
                    // True".
                    okStates.Append(ok.Enabled);
                    ok.PerformClick();
                };
                timer.Start();
                LoginDialog.PromptUserForCredentials("127.0.0.1");
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The timeout fails the test if the dialog never closes, rather than hanging the run.
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)));
            Assert.Equal("False True", okStates.ToString());
        }
    }
}
