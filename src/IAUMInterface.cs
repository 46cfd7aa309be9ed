namespace org.fentetix.cmcf.aum
{
	using System;

	/// <summary>
	/// The update manager as the bootstrap, its cloner and the downloader form use it.
	/// </summary>
	public interface IAUMInterface
	{
		/// <summary>
		/// A status line for the user.
		/// </summary>
		event Action<string> UpdateMessage;

		/// <summary>
		/// The download's progress, in percent.
		/// </summary>
		event Action<int> UpdateProgress;

		AUMUpdateStatus UpdateStatus { get; }
		AUMConfiguration ConfigFile { get; }

		/// <summary>
		/// The manifest of the installed version; version zero while nothing is installed.
		/// </summary>
		Manifest InstalledManifest { get; }

		void reportGeneralUpdateMessage(string message);

		/// <summary>
		/// Returns when the server has a maintenance notice, throws otherwise.
		/// </summary>
		void checkForMaintenancePage();

		Manifest readServerManifest();
		void initialize();
		void update();
		void forceUpdate();
		void resumeUpdate();
		void resumeDeploy();
		void rollbackUpdate();

		/// <summary>
		/// Makes the update stop with a UserCancelledUpdateException at the next file.
		/// </summary>
		void cancelUpdate();
	}
}
