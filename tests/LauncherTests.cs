/*
 * Each test builds a temporary install, starts the launcher under Mono as a separate process, and
 * checks the files that the launcher and client leave behind.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;

using Xunit;

/// <summary>
/// Bootstrap.exe run under Mono in a temporary install against a local update server.
/// </summary>
public class LauncherTests
{
	private static Process startLauncher(TestInstall install)
	{
		return Process.Start(new ProcessStartInfo("mono", Path.Combine(install.BootstrapPath, "Bootstrap.exe")) { UseShellExecute = false });
	}

	[Fact]
	public void LauncherDeploysTheNewerClientAndStartsIt()
	{
		using( TestInstall install = new TestInstall(true) )
		{
			install.Publish("1.1", false, "client/notes.txt=notes 1.1");

			Process launcher = startLauncher(install);
			Assert.True(launcher.WaitForExit(120000));

			Assert.Equal(0, launcher.ExitCode);
			Assert.Equal("notes 1.1", install.Read("client/notes.txt"));
			// The client writes its space-joined arguments to started.txt, so this requires them
			// to end with a bdtm number and aum:1.1.
			Assert.Matches(@"with: bdtm:\d+ aum:1\.1$", install.Read("client/started.txt"));
			Assert.False(Directory.Exists(install.BootstrapPath + "-clone"));
		}
	}

	[Fact]
	public void LauncherWithNoUpdateServerSetShowsTheErrorAndEnds()
	{
		using( TestInstall install = new TestInstall(true) )
		{
			// A config with no server line makes AUMConfiguration throw its no-server
			// ConfigurationErrorException.
			install.Write("bootstrap/AUMConfiguration.conf", "timeout=5000\n");

			Process launcher = startLauncher(install);
			// OK on the error's message box
			Process.Start(new ProcessStartInfo("timeout", "30 xdotool search --sync --name \"Application Update Failed\" key --window %1 Return") { UseShellExecute = false }).WaitForExit();
			bool ended = launcher.WaitForExit(30000);
			if( !(ended) )
			{
				// Killing a hung launcher keeps it from outliving the test; the assertion below
				// still fails.
				launcher.Kill();
			}

			Assert.True(ended);
		}
	}

	[Fact]
	public void SelfUpdateGoesThroughACloneThatInstallsTheLaunchersNewFile()
	{
		using( TestInstall install = new TestInstall(true) )
		{
			// The bootstrap/ file makes BootstrapCloner find launcher files in the newer version,
			// so it clones and exits instead of updating in place.
			install.Publish("1.1", false, "bootstrap/notes.txt=launcher 1.1", "client/notes.txt=notes 1.1");

			Assert.True(startLauncher(install).WaitForExit(60000));
			// the clone goes on after the launcher has ended
			for( int waited = 0; (install.Read("client/started.txt") == null) && (waited < 60000); waited += 500 )
			{
				Thread.Sleep(500);
			}

			Assert.Equal("launcher 1.1", install.Read("bootstrap/notes.txt"));
			Assert.Equal("notes 1.1", install.Read("client/notes.txt"));
			Assert.Matches(@"with: bdtm:\d+ aum:1\.1$", install.Read("client/started.txt"));
			// The clone folder is expected to remain after the self-update.
			Assert.True(Directory.Exists(install.BootstrapPath + "-clone"));
			// let the clone end before the install is removed
			Thread.Sleep(3000);
		}
	}
}
