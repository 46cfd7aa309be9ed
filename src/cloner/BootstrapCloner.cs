namespace org.fentetix.cmcf.aum.bootstrap.cloner
{
	using System;
	using System.Configuration;
	using System.Diagnostics;
	using System.IO;

	using org.fentetix.cmcf.aum.gui;

	/// <summary>
	/// Updates the bootstrap through a clone of itself.  The running bootstrap can't replace its own
	/// files, so it copies its folder to a clone folder beside it, marks the copy as a clone in its
	/// config and hands over to it; the clone's client update then puts the new files into the
	/// bootstrap's folder.
	/// </summary>
	public class BootstrapCloner
	{
		private readonly string myBootstrapPath;
		private readonly string myBootstrapExecutableName;
		private readonly string myClonePath;

		public BootstrapCloner(string bootstrapPath, string bootstrapExecutableName)
		{
			myBootstrapPath = bootstrapPath;
			myBootstrapExecutableName = bootstrapExecutableName;
			myClonePath = bootstrapPath + "-clone";
		}

		public bool cloneExists()
		{
			return Directory.Exists(myClonePath);
		}

		/// <summary>
		/// When the server's version is newer and holds files for the bootstrap's folder, starts a
		/// clone of the bootstrap to install it and ends this process.  Otherwise returns.
		/// </summary>
		public void updateBootstrap(IAUMInterface aumManager, AUMDownloaderForm downloaderForm)
		{
			downloaderForm.showStatus("Checking for launcher update...");
			Manifest serverManifest = aumManager.readServerManifest();
			string bootstrapFolder = Path.GetFileName(myBootstrapPath) + "/";
			if( (serverManifest.Version <= aumManager.InstalledManifest.Version) || !(serverManifest.Files.Exists(file => file.Path.StartsWith(bootstrapFolder))) )
			{
				return;
			}

			downloaderForm.showStatus("Preparing launcher update...");
			Directory.CreateDirectory(myClonePath);
			// the log stays behind: the logger holds it open, and the clone writes its own
			foreach( string file in Directory.GetFiles(myBootstrapPath) )
			{
				if( Path.GetExtension(file) != ".log" )
				{
					File.Copy(file, Path.Combine(myClonePath, Path.GetFileName(file)), true);
				}
			}
			string cloneExecutable = Path.Combine(myClonePath, myBootstrapExecutableName);
			Configuration cloneConfig = ConfigurationManager.OpenExeConfiguration(cloneExecutable);
			cloneConfig.AppSettings.Settings.Remove("isClone");
			cloneConfig.AppSettings.Settings.Add("isClone", "true");
			cloneConfig.Save();

			downloaderForm.showStatus("Restarting launcher...");
			ProcessStartInfo startInfo = new ProcessStartInfo(cloneExecutable);
			startInfo.WorkingDirectory = myClonePath;
			startInfo.UseShellExecute = false;
			Process.Start(startInfo);
			Environment.Exit(0);
		}

		/// <summary>
		/// Removes the clone folder left by an earlier self-update.
		/// </summary>
		public void cleanUpClone()
		{
			if( cloneExists() )
			{
				Directory.Delete(myClonePath, true);
			}
		}
	}
}
