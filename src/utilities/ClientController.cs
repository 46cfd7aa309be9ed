namespace org.fentetix.cmcf.aum.utilities
{
	using System.Diagnostics;

	/// <summary>
	/// Starts the client application that the bootstrap guards.
	/// </summary>
	public class ClientController
	{
		private readonly string myClientAppDirectory;
		private readonly string myClientAppExecutable;
		private readonly string myMasterBuildVersion;

		public ClientController(string clientAppDirectory, string clientAppExecutable, string masterBuildVersion)
		{
			myClientAppDirectory = clientAppDirectory;
			myClientAppExecutable = clientAppExecutable;
			myMasterBuildVersion = masterBuildVersion;
		}

		/// <summary>
		/// Starts the client executable in its directory, without waiting for it.
		/// </summary>
		/// <param name="passBuildVersion">Whether the master build version is handed to the client as its argument</param>
		public void start(bool passBuildVersion)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo(myClientAppExecutable);
			startInfo.WorkingDirectory = myClientAppDirectory;
			startInfo.UseShellExecute = false;
			if( passBuildVersion )
			{
				startInfo.Arguments = "\"" + myMasterBuildVersion + "\"";
			}
			Process.Start(startInfo);
		}
	}
}
