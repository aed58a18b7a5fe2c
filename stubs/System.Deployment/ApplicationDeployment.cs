// Stand-in for System.Deployment (ClickOnce; Mono's assembly is empty): the members the program
// calls. This program is not installed by ClickOnce here, so it is never network-deployed.
using System;

namespace System.Deployment.Application
{
    public class ApplicationDeployment
    {
        private ApplicationDeployment()
        {
        }

        /// <summary>
        /// This is always false in this stub, whereas the real property is true for a
        /// ClickOnce-installed application; CurrentDeployment, which callers reach only when this
        /// is true, throws every time here.
        /// </summary>
        public static bool IsNetworkDeployed
        {
            get { return false; }
        }

        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidDeploymentException("Application identity is not set."); }
        }

        public Version CurrentVersion { get; private set; }

        public UpdateCheckInfo CheckForDetailedUpdate()
        {
            throw new InvalidOperationException();
        }

        public bool Update()
        {
            throw new InvalidOperationException();
        }
    }

    public class UpdateCheckInfo
    {
        public bool UpdateAvailable { get; private set; }
        public bool IsUpdateRequired { get; private set; }
        public Version AvailableVersion { get; private set; }
        public Version MinimumRequiredVersion { get; private set; }
    }

    public class DeploymentException : SystemException
    {
        public DeploymentException(string message) : base(message)
        {
        }
    }

    public class DeploymentDownloadException : DeploymentException
    {
        public DeploymentDownloadException(string message) : base(message)
        {
        }
    }

    public class InvalidDeploymentException : DeploymentException
    {
        public InvalidDeploymentException(string message) : base(message)
        {
        }
    }

    public class TrustNotGrantedException : DeploymentException
    {
        public TrustNotGrantedException(string message) : base(message)
        {
        }
    }
}
