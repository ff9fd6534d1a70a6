// Stand-in for ClickOnce (System.Deployment.Application): nothing here is installed by ClickOnce,
// so IsNetworkDeployed is false and CurrentDeployment throws as it does outside ClickOnce.
using System;

namespace System.Deployment.Application
{
	public class ApplicationDeployment
	{
		private ApplicationDeployment() { }

		public static bool IsNetworkDeployed { get { return false; } }

		public static ApplicationDeployment CurrentDeployment {
			get { throw new InvalidOperationException("Application identity is not set."); }
		}

		public UpdateCheckInfo CheckForDetailedUpdate() { throw new InvalidOperationException("Application identity is not set."); }

		public bool Update() { throw new InvalidOperationException("Application identity is not set."); }
	}

	public class UpdateCheckInfo
	{
		public bool UpdateAvailable { get; }
		public bool IsUpdateRequired { get; }
		public Version MinimumRequiredVersion { get; }
	}

	public class DeploymentDownloadException : SystemException
	{
		public DeploymentDownloadException(string message) : base(message) { }
	}

	public class InvalidDeploymentException : SystemException
	{
		public InvalidDeploymentException(string message) : base(message) { }
	}
}
