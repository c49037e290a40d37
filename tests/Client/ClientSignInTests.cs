using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using ProcessMap.Tests.Server;
using ProcessMapEditor.Data;
using Xunit;

namespace ProcessMap.Tests.Client
{
    /// <summary>The editor client signing in to the EPiServer 6 example site with the launch URL of its edit page.</summary>
    [Collection("Site6")]
    public class ClientSignInTests
    {
        /// <summary>
        /// The edit page of page 3 carries the editor's forms cookie in its launch URL.
        /// </summary>
        private static string LaunchUrl() => EPiServer6Tests.LaunchUrl(EPiServer6Tests.Editor().Get("/ui/edit/EditPage.aspx?id=3&epslanguage=en"));

        [Fact]
        public void WithTheCookieOfTheEditPage_TheClientSignsIn()
        {
            string url = LaunchUrl();
            var q = HttpUtility.ParseQueryString(new Uri(url).Query);
            // The result is the exit code 0, no login dialog, and the client's output line.
            Assert.Equal("0 0 ProcessMap 3.0.0: " + q["serverUrl"] + " " + q["itemName"] + " page 3 signed in", Run(url));
        }

        [Fact]
        public void WithoutCookie_TheLoginDialogTakesTheWindowsAccount_AndRepromptsOnAWrongPasswordUntilCancelled()
        {
            // The URL is cut at cookieName, which drops cookieName, cookieValue and anything after
            // them, so the client has no cookie and must prompt.
            string url = LaunchUrl().Split(new[] { "&cookieName=" }, StringSplitOptions.None)[0];
            // The single prompt gets the user name, Tab, the password and Return, which signs in
            // with exit code 0.
            Assert.StartsWith("0 1 ", Run(url, "editor\teditor6\n"));
            // The wrong password brings a second prompt, which gets Escape, so the client exits
            // with 1 after 2 prompts.
            Assert.StartsWith("1 2 ", Run(url, "editor\twrong\n", "\x1b"));
        }

        [Fact]
        public void Proxy_PingsWithTheFormsCookie_AndThrowsWhenTheSiteRefusesIt()
        {
            var q = HttpUtility.ParseQueryString(new Uri(LaunchUrl()).Query);
            DataFactory.ProcessMapBasePath = q["serverUrl"];
            // With Credentials null, the Ping can authenticate only by the forms cookie.
            DataFactory.Instance.Credentials = null;
            DataFactory.Instance.FormsAuthenticateCookieName = q["cookieName"];
            DataFactory.Instance.FormsAuthenticateCookieValue = q["cookieValue"];
            DataFactory.Instance.FormsAuthenticateCookiePath = "/";
            DataFactory.Instance.FormsAuthenticateCookieDomain = "127.0.0.1";
            DataFactory.Instance.DataService.Ping();
            DataFactory.Instance.FormsAuthenticateCookieValue = "stale";
            Assert.ThrowsAny<Exception>(() => DataFactory.Instance.DataService.Ping());
            // DataFactory.Instance is shared, so the cookie value is cleared for later tests.
            DataFactory.Instance.FormsAuthenticateCookieValue = null;
        }

        /// <summary>Runs the client exe, typing an answer (\t Tab, \n Return, \x1b Escape) into each new login dialog, Escape past the last: "exit prompts output".</summary>
        private static string Run(string url, params string[] answers)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            var seen = Dialogs(display, XDefaultRootWindow(display)).ToList(); // hidden ones of earlier tests
            int before = seen.Count;
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + ExampleSite.Root + "/001_ProcessMapClient/bin/Debug/net48/ProcessMap.Client.exe\" \"" + url + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                // The loop polls every 100 ms up to 600 times, about a minute, and stops early
                // once the client exits.
                for (int i = 0; i < 600 && !process.HasExited; i++, Thread.Sleep(100))
                {
                    // Only a login window not seen before counts as a new prompt.
                    IntPtr dialog = Dialogs(display, XDefaultRootWindow(display)).FirstOrDefault(w => !seen.Contains(w));
                    if (dialog == IntPtr.Zero) continue;
                    seen.Add(dialog);
                    Thread.Sleep(500);
                    // The n-th new dialog gets the n-th answer, and any dialog past the last
                    // answer gets Escape.
                    foreach (char c in seen.Count - before <= answers.Length ? answers[seen.Count - before - 1] : "\x1b")
                    {
                        var e = new XKeyEvent { display = display, window = dialog, root = XDefaultRootWindow(display), same_screen = 1,
                            keycode = XKeysymToKeycode(display, (IntPtr)(c == '\t' ? 0xff09 : c == '\n' ? 0xff0d : c == '\x1b' ? 0xff1b : c)) };
                        // Each character is sent as a press and then a release.
                        for (e.type = 2; e.type <= 3; e.type++) XSendEvent(display, dialog, true, (IntPtr)3, ref e);
                        XFlush(display);
                        Thread.Sleep(50);
                    }
                }
                // A client still running after the polling is killed, so it cannot outlive the
                // test.
                if (!process.HasExited) process.Kill();
                process.WaitForExit();
                XCloseDisplay(display);
                // For example, two new dialogs and exit code 1 give "1 2 " followed by the output.
                return process.ExitCode + " " + (seen.Count - before) + " " + output.Result.Trim();
            }
        }

        private static IEnumerable<IntPtr> Dialogs(IntPtr display, IntPtr root)
        {
            // The children come back as an array of window ids, each IntPtr.Size bytes long.
            XQueryTree(display, root, out _, out _, out IntPtr children, out int count);
            for (int i = 0; i < count; i++)
            {
                IntPtr window = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                // XFetchName returns 0 for a window without a name, and such windows are skipped
                // before the title test.
                if (XFetchName(display, window, out IntPtr name) != 0 && Marshal.PtrToStringAnsi(name).StartsWith("Log in to 127.0.0.1"))
                    yield return window;
            }
        }

        [StructLayout(LayoutKind.Sequential, Size = 192)] // an XEvent
        private struct XKeyEvent
        {
            public int type; public IntPtr serial; public int send_event; public IntPtr display, window, root, subwindow, time;
            public int x, y, x_root, y_root; public uint state, keycode; public int same_screen;
        }

        [DllImport("libX11")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11")] static extern int XCloseDisplay(IntPtr d);
        [DllImport("libX11")] static extern IntPtr XDefaultRootWindow(IntPtr d);
        [DllImport("libX11")] static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11")] static extern int XFetchName(IntPtr d, IntPtr w, out IntPtr name);
        [DllImport("libX11")] static extern byte XKeysymToKeycode(IntPtr d, IntPtr keysym);
        [DllImport("libX11")] static extern int XSendEvent(IntPtr d, IntPtr w, bool propagate, IntPtr mask, ref XKeyEvent e);
        [DllImport("libX11")] static extern int XFlush(IntPtr d);
    }
}
