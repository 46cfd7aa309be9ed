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
			Assert.Matches(@"with: bdtm:\d+ aum:1\.1$", install.Read("client/started.txt"));
			Assert.False(Directory.Exists(install.BootstrapPath + "-clone"));
		}
	}
}
