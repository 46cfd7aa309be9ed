namespace org.fentetix.cmcf.aum.dm
{
	using System;

	/// <summary>
	/// A downloaded file's size or hash does not match the manifest.
	/// </summary>
	public class DownloadFailedHashCheckException : Exception
	{
		public DownloadFailedHashCheckException(string message) : base(message) {}
	}

	/// <summary>
	/// The install drive has less free space than the update's files need.
	/// </summary>
	public class DestinationDriveOutOfSpaceException : Exception
	{
		public DestinationDriveOutOfSpaceException(string message) : base(message) {}
	}

	/// <summary>
	/// A file could not be put in place; the subclasses say how the bootstrap goes on.
	/// </summary>
	public class DeploymentException : Exception
	{
		public DeploymentException(string message, Exception innerException) : base(message, innerException) {}
	}

	/// <summary>
	/// Deployment can go on without the failed file.
	/// </summary>
	public class OptionalDeploymentException : DeploymentException
	{
		public OptionalDeploymentException(string message, Exception innerException) : base(message, innerException) {}
	}

	/// <summary>
	/// Deployment goes on once the user has seen the warning.
	/// </summary>
	public class WarningDeploymentException : DeploymentException
	{
		public WarningDeploymentException(string message, Exception innerException) : base(message, innerException) {}
	}

	/// <summary>
	/// Deployment can be tried again from the failed file.
	/// </summary>
	public class RetryableDeploymentException : DeploymentException
	{
		public RetryableDeploymentException(string message, Exception innerException) : base(message, innerException) {}
	}

	/// <summary>
	/// Deployment can't go on; the update is rolled back.
	/// </summary>
	public class FatalDeploymentException : DeploymentException
	{
		public FatalDeploymentException(string message, Exception innerException) : base(message, innerException) {}
	}

	/// <summary>
	/// The update's configuration can't be read.
	/// </summary>
	public class ConfigurationErrorException : Exception
	{
		public ConfigurationErrorException(string message, Exception innerException) : base(message, innerException) {}
	}

	/// <summary>
	/// The user cancelled the update.
	/// </summary>
	public class UserCancelledUpdateException : Exception
	{
		public UserCancelledUpdateException(string message) : base(message) {}
	}

	/// <summary>
	/// The machine is rebooting to finish the update.
	/// </summary>
	public class RebootingNowException : Exception
	{
		public RebootingNowException(string message) : base(message) {}
	}
}
