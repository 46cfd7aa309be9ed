namespace org.fentetix.cmcf.aum
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Security.Cryptography;
	using System.Text;

	using org.fentetix.cmcf.aum.dm;
	using org.fentetix.cmcf.aum.utilities;

	using log4net;

	/// <summary>
	/// The update manager.  Checks the update server for a maintenance notice and for a newer
	/// version, downloads its files to a staging folder, checks their hashes and deploys them into
	/// the install root (the parent of the bootstrap's folder), keeping each replaced file for
	/// rollback.  The installed manifest is kept in the install root.
	/// </summary>
	public class AUM : IAUMInterface, IDisposable
	{
		private const string STAGING_FOLDER = "aum-staging";

		private static readonly ILog myLog = LogManager.GetLogger(typeof(AUM));

		private readonly string myInstallRoot;
		private readonly string myStagingPath;
		private readonly string myInstalledManifestPath;

		// the update under way, and the next of its files to download and to deploy
		private Manifest myUpdateManifest = null;
		private int myNextDownload = 0;
		private int myNextDeploy = 0;
		private volatile bool myCancelled = false;

		public event Action<string> UpdateMessage;
		public event Action<int> UpdateProgress;

		public AUMUpdateStatus UpdateStatus { get; private set; }
		public AUMConfiguration ConfigFile { get; private set; }

		/// <summary>
		/// Manager of the bootstrap this assembly is.
		/// </summary>
		public AUM() : this(new FileInfo(typeof(AUM).Assembly.Location).DirectoryName)
		{
		}

		/// <param name="bootstrapPath">The bootstrap's folder, which holds AUMConfiguration.conf</param>
		public AUM(string bootstrapPath)
		{
			myInstallRoot = Directory.GetParent(bootstrapPath).FullName;
			myStagingPath = Path.Combine(myInstallRoot, STAGING_FOLDER);
			myInstalledManifestPath = Path.Combine(myInstallRoot, Manifest.FILE_NAME);
			ConfigFile = new AUMConfiguration(Path.Combine(bootstrapPath, AUMConfiguration.FILE_NAME));
		}

		public Manifest InstalledManifest
		{
			get
			{
				return new Manifest(File.Exists(myInstalledManifestPath) ? File.ReadAllText(myInstalledManifestPath) : string.Empty);
			}
		}

		public void reportGeneralUpdateMessage(string message)
		{
			myLog.Info(message);
			Action<string> listeners = UpdateMessage;
			if( listeners != null )
			{
				listeners(message);
			}
		}

		public void checkForMaintenancePage()
		{
			MultiIPUtil.download(ConfigFile.MaintenancePage);
		}

		public Manifest readServerManifest()
		{
			return new Manifest(Encoding.UTF8.GetString(MultiIPUtil.download(ConfigFile.ManifestPage)));
		}

		public void initialize()
		{
			UpdateStatus = AUMUpdateStatus.UPDATE_STATUS_NOT_CHECKED;
			myUpdateManifest = null;
			myCancelled = false;
		}

		/// <summary>
		/// Installs the server's version when it is newer than the installed one.
		/// </summary>
		public void update()
		{
			startUpdate(false);
		}

		/// <summary>
		/// Installs the server's version whatever the versions.
		/// </summary>
		public void forceUpdate()
		{
			startUpdate(true);
		}

		private void startUpdate(bool force)
		{
			Manifest serverManifest = readServerManifest();
			if( !(force) && (serverManifest.Version <= InstalledManifest.Version) )
			{
				UpdateStatus = AUMUpdateStatus.UPDATE_STATUS_NO_NEW_UPDATES;
				return;
			}
			UpdateStatus = serverManifest.Mandatory ? AUMUpdateStatus.UPDATE_STATUS_MANDATORY : AUMUpdateStatus.UPDATE_STATUS_OPTIONAL;
			reportGeneralUpdateMessage("Updating to version " + serverManifest.Version + "...");
			deleteStaging();
			myUpdateManifest = serverManifest;
			myNextDownload = 0;
			myNextDeploy = 0;
			resumeUpdate();
		}

		/// <summary>
		/// Downloads the update's files from the one that failed on, then deploys them.
		/// </summary>
		public void resumeUpdate()
		{
			List<ManifestFile> files = myUpdateManifest.Files;
			long size = 0;
			for( int i = myNextDownload; i < files.Count; i++ )
			{
				size += files[i].Size;
			}
			DriveInfo drive = new DriveInfo(Path.GetPathRoot(myInstallRoot));
			if( drive.AvailableFreeSpace < size )
			{
				throw new DestinationDriveOutOfSpaceException("The update needs " + size + " bytes on drive " + drive.Name + ", which has " + drive.AvailableFreeSpace + " bytes free.");
			}
			for( ; myNextDownload < files.Count; myNextDownload++ )
			{
				ManifestFile file = files[myNextDownload];
				checkCancelled();
				reportGeneralUpdateMessage("Downloading " + file.Path + "...");
				byte[] data = MultiIPUtil.download(file.Path);
				if( (data.Length != file.Size) || !(string.Equals(hash(data), file.Hash, StringComparison.OrdinalIgnoreCase)) )
				{
					throw new DownloadFailedHashCheckException("The download of " + file.Path + " does not match its size and hash in the manifest.");
				}
				string stagedPath = stagedFile(file.Path);
				Directory.CreateDirectory(Path.GetDirectoryName(stagedPath));
				File.WriteAllBytes(stagedPath, data);
				if( UpdateProgress != null )
				{
					UpdateProgress((myNextDownload + 1) * 100 / files.Count);
				}
			}
			resumeDeploy();
		}

		/// <summary>
		/// Deploys the update's downloaded files from the one that failed on; when all are in place,
		/// the update's manifest becomes the installed one.
		/// </summary>
		public void resumeDeploy()
		{
			List<ManifestFile> files = myUpdateManifest.Files;
			for( ; myNextDeploy < files.Count; myNextDeploy++ )
			{
				string path = files[myNextDeploy].Path;
				checkCancelled();
				reportGeneralUpdateMessage("Installing " + path + "...");
				string target = Path.Combine(myInstallRoot, path);
				string backup = backupFile(path);
				try
				{
					if( File.Exists(target) && !(File.Exists(backup)) )
					{
						Directory.CreateDirectory(Path.GetDirectoryName(backup));
						File.Copy(target, backup);
					}
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					File.Copy(stagedFile(path), target, true);
				}
				catch( Exception ex )
				{
					throw new RetryableDeploymentException("Unable to put " + path + " in place.", ex);
				}
			}
			File.WriteAllText(myInstalledManifestPath, myUpdateManifest.Text);
			reportGeneralUpdateMessage("Updated to version " + myUpdateManifest.Version + ".");
			myUpdateManifest = null;
			deleteStaging();
		}

		/// <summary>
		/// Puts back the files the update replaced, removes those it added and drops the staging
		/// folder; the installed manifest stays as it was.
		/// </summary>
		public void rollbackUpdate()
		{
			if( myUpdateManifest != null )
			{
				for( int i = myNextDeploy - 1; i >= 0; i-- )
				{
					string path = myUpdateManifest.Files[i].Path;
					string target = Path.Combine(myInstallRoot, path);
					string backup = backupFile(path);
					if( File.Exists(backup) )
					{
						File.Copy(backup, target, true);
					}
					else
					{
						File.Delete(target);
					}
				}
				myUpdateManifest = null;
				reportGeneralUpdateMessage("Update rolled back.");
			}
			deleteStaging();
		}

		public void cancelUpdate()
		{
			myCancelled = true;
		}

		/// <summary>
		/// Drops the listeners.
		/// </summary>
		public void Dispose()
		{
			UpdateMessage = null;
			UpdateProgress = null;
		}

		private void checkCancelled()
		{
			if( myCancelled )
			{
				throw new UserCancelledUpdateException("The update was cancelled.");
			}
		}

		/// <summary>
		/// Where a downloaded file waits to be deployed.
		/// </summary>
		private string stagedFile(string path)
		{
			return Path.Combine(myStagingPath, "files", path);
		}

		/// <summary>
		/// Where the file that a deployed one replaced is kept for rollback.
		/// </summary>
		private string backupFile(string path)
		{
			return Path.Combine(myStagingPath, "backup", path);
		}

		private void deleteStaging()
		{
			if( Directory.Exists(myStagingPath) )
			{
				Directory.Delete(myStagingPath, true);
			}
		}

		private static string hash(byte[] data)
		{
			using( SHA256 sha = SHA256.Create() )
			{
				return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty);
			}
		}
	}
}
