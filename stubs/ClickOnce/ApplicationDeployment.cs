// Stand-in for System.Deployment.Application (Mono's System.Deployment is empty): the process
// counts as network-deployed when it was started with a launch URL, which is then ActivationUri.
using System;
using System.Linq;
using System.Reflection;

namespace System.Deployment.Application
{
    public class InvalidDeploymentException : InvalidOperationException
    {
        public InvalidDeploymentException(string message) : base(message) { }
    }

    public sealed class ApplicationDeployment
    {
        private static readonly Uri LaunchUri = Environment.GetCommandLineArgs().Skip(1)
            .Select(arg => Uri.TryCreate(arg, UriKind.Absolute, out Uri uri) && uri.Scheme.StartsWith("http") ? uri : null)
            .FirstOrDefault(uri => uri != null);

        private ApplicationDeployment() { }

        public static bool IsNetworkDeployed
        {
            get { return LaunchUri != null; }
        }

        public static ApplicationDeployment CurrentDeployment
        {
            get
            {
                if (!IsNetworkDeployed) throw new InvalidDeploymentException("Application is not network deployed.");
                return new ApplicationDeployment();
            }
        }

        public Uri ActivationUri
        {
            get { return LaunchUri; }
        }

        public Version CurrentVersion
        {
            // Gives the entry assembly's version, unlike ClickOnce, which reports the deployment
            // manifest's version.
            get { return (Assembly.GetEntryAssembly() ?? typeof(ApplicationDeployment).Assembly).GetName().Version; }
        }
    }
}
