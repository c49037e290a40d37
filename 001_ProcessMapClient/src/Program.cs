using System;

namespace ProcessMap.Client
{
    internal static class Program
    {
        /// <summary>
        /// Starts the editor as ClickOnce does, with the launch URL as the only argument; exits 0
        /// when signed in and 1 when not.
        /// </summary>
        [STAThread]
        private static int Main()
        {
            ClientApplication.Initialize();
            bool signedIn = ClientApplication.SetupAuthentication();
            Console.WriteLine("ProcessMap {0}: {1} {2} page {3} {4}", ClientApplication.ApplicationVersion, ClientApplication.ServerUrl, ClientApplication.Filename, ClientApplication.PageId, signedIn ? "signed in" : "not signed in");
            return signedIn ? 0 : 1;
        }
    }
}
