/*
 * Runs the update manager in this process against a temporary install, with python serving the
 * published versions, and checks what it leaves under the install root. Each update test publishes
 * a manifest and files, calls initialize before update, then a recovery call such as resumeUpdate,
 * rollbackUpdate, resumeDeploy or forceUpdate. The tests then check the deployed files,
 * InstalledManifest.Version and UpdateStatus. The last test sets MultiIPUtil's static settings
 * directly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

using org.fentetix.cmcf.aum;
using org.fentetix.cmcf.aum.dm;
using org.fentetix.cmcf.aum.utilities;

using Xunit;

/// <summary>
/// The update manager's steps and their error paths, in this process against a local server.
/// </summary>
public class UpdateTests
{
	[Fact]
	public void HashMismatchFailsTheFileAndResumeGoesOnOnceItIsMended()
	{
		using( TestInstall install = new TestInstall(false) )
		{
			install.Publish("1.1", false, "client/a.txt=new a", "client/b.txt=new b");
			// Overwriting after Publish makes the served b.txt differ from the length and hash in
			// the manifest, while a.txt still matches.
			install.Write("server/client/b.txt", "corrupt");
			AUM aum = new AUM(install.BootstrapPath);
			aum.initialize();

			Assert.Throws<DownloadFailedHashCheckException>(() => aum.update());
			// Restoring the content the manifest describes lets resumeUpdate finish, and the test
			// then expects no aum-staging folder.
			install.Write("server/client/b.txt", "new b");
			aum.resumeUpdate();

			Assert.Equal("new a", install.Read("client/a.txt"));
			Assert.Equal("new b", install.Read("client/b.txt"));
			Assert.Equal(new Version(1, 1), aum.InstalledManifest.Version);
			Assert.False(Directory.Exists(Path.Combine(install.Root, "aum-staging")));
		}
	}

	[Fact]
	public void DeployFailureRollsBackToTheOldFilesOrResumesFromTheFailedFile()
	{
		using( TestInstall install = new TestInstall(false) )
		{
			install.Write("client/a.txt", "old a");
			// Publishing with mandatory=true is what the status check after the failed update
			// relies on.
			install.Publish("1.1", true, "client/a.txt=new a", "client/added.txt=added", "client/blocked/b.txt=b");
			// a file where the target's folder belongs blocks it, also for root
			install.Write("client/blocked", "blocker");
			AUM aum = new AUM(install.BootstrapPath);
			aum.initialize();

			Assert.Throws<RetryableDeploymentException>(() => aum.update());
			Assert.Equal(AUMUpdateStatus.UPDATE_STATUS_MANDATORY, aum.UpdateStatus);
			aum.rollbackUpdate();
			Assert.Equal("old a", install.Read("client/a.txt"));
			Assert.Null(install.Read("client/added.txt"));
			// No installed manifest was ever written, so after rollback the test expects version
			// 0.0.0.0.
			Assert.Equal(new Version(0, 0, 0, 0), aum.InstalledManifest.Version);
			Assert.False(Directory.Exists(Path.Combine(install.Root, "aum-staging")));

			// A second round runs initialize again before update, so the same deploy failure can
			// be resumed instead of rolled back.
			aum.initialize();
			Assert.Throws<RetryableDeploymentException>(() => aum.update());
			File.Delete(Path.Combine(install.Root, "client/blocked"));
			aum.resumeDeploy();
			Assert.Equal("b", install.Read("client/blocked/b.txt"));
			Assert.Equal(new Version(1, 1), aum.InstalledManifest.Version);
		}
	}

	[Fact]
	public void EqualVersionIsNoUpdateUnlessForced()
	{
		using( TestInstall install = new TestInstall(false) )
		{
			install.Publish("1.1", false, "client/a.txt=new a");
			// The installed manifest at the root holds only a version equal to the published 1.1,
			// so update finds nothing newer.
			install.Write("manifest.txt", "version=1.1");
			AUM aum = new AUM(install.BootstrapPath);
			aum.initialize();

			aum.update();
			Assert.Equal(AUMUpdateStatus.UPDATE_STATUS_NO_NEW_UPDATES, aum.UpdateStatus);
			Assert.Null(install.Read("client/a.txt"));

			// forceUpdate installs the equal version anyway, and the status then follows the
			// published mandatory=false.
			aum.forceUpdate();
			Assert.Equal(AUMUpdateStatus.UPDATE_STATUS_OPTIONAL, aum.UpdateStatus);
			Assert.Equal("new a", install.Read("client/a.txt"));
		}
	}

	[Fact]
	public void CancelStopsTheUpdateAtTheNextFile()
	{
		using( TestInstall install = new TestInstall(false) )
		{
			install.Publish("1.1", false, "client/a.txt=new a", "client/b.txt=new b");
			AUM aum = new AUM(install.BootstrapPath);
			aum.initialize();
			// Cancelling on the first "Downloading" message means no file is deployed, so after
			// rollback a.txt is absent.
			aum.UpdateMessage += delegate(string message)
			{
				if( message.StartsWith("Downloading") )
				{
					aum.cancelUpdate();
				}
			};

			Assert.Throws<UserCancelledUpdateException>(() => aum.update());
			aum.rollbackUpdate();
			Assert.Null(install.Read("client/a.txt"));
			Assert.Equal(new Version(0, 0, 0, 0), aum.InstalledManifest.Version);
		}
	}

	[Fact]
	public void MaintenanceCheckReturnsOnlyWhileTheNoticeIsThere()
	{
		using( TestInstall install = new TestInstall(false) )
		{
			AUM aum = new AUM(install.BootstrapPath);
			// Without maintenance.txt on the server the check throws with a 404 response; once the
			// page exists it returns normally.
			WebException notFound = Assert.Throws<WebException>(() => aum.checkForMaintenancePage());
			Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)notFound.Response).StatusCode);

			install.Write("server/maintenance.txt", "Back at noon.");
			aum.checkForMaintenancePage();
		}
	}

	[Fact]
	public void ServersAreTriedInTurnAndFailuresToldApart()
	{
		using( TestInstall install = new TestInstall(false) )
		{
			install.Write("server/page.txt", "page");
			// FreePort stops its listener, so nothing listens here and the connection is refused.
			string deadServer = "http://127.0.0.1:" + TestInstall.FreePort() + "/";
			// This listener accepts connections but never answers, so a request to it runs into
			// the timeout.
			TcpListener silentServer = new TcpListener(IPAddress.Loopback, 0);
			silentServer.Start();
			try
			{
				// These settings are static and outlive the test, and a 1000 ms timeout keeps the
				// silent-server case short.
				MultiIPUtil.TimeoutInterval = 1000;
				MultiIPUtil.ServerAddresses = new string[] { deadServer, install.Url };
				Assert.Equal("page", System.Text.Encoding.UTF8.GetString(MultiIPUtil.download("page.txt")));

				MultiIPUtil.ServerAddresses = new string[] { deadServer };
				// A refused connection gives a WebException with no Response, which tells it apart
				// from an HTTP error such as the 404 above.
				Assert.Null(Assert.Throws<WebException>(() => MultiIPUtil.download("page.txt")).Response);

				MultiIPUtil.ServerAddresses = new string[] { "http://127.0.0.1:" + ((IPEndPoint)silentServer.LocalEndpoint).Port + "/" };
				Assert.Throws<MultiIPUtil.ConnectionTimedOutException>(() => MultiIPUtil.download("page.txt"));
			}
			finally
			{
				// Stopping in finally frees the port even when an assertion fails.
				silentServer.Stop();
			}
		}
	}
}
