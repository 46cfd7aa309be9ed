using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// MultiIPUtil's settings are static, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temporary install root: bootstrap/ with its AUMConfiguration.conf, and server/, served by
/// python3's static web server on a free loopback port.
/// </summary>
sealed class TestInstall : IDisposable
{
	public readonly string Root;
	public readonly string BootstrapPath;
	public readonly string ServerPath;
	public readonly int Port = FreePort();
	private readonly Process myServer;

	/// <param name="withLauncher">Copies the built launcher and client stand-in from install/</param>
	public TestInstall(bool withLauncher)
	{
		Root = Path.Combine(Path.GetTempPath(), "aum-test-" + Guid.NewGuid().ToString("N"));
		BootstrapPath = Path.Combine(Root, "bootstrap");
		ServerPath = Path.Combine(Root, "server");
		Directory.CreateDirectory(ServerPath);
		Directory.CreateDirectory(Path.Combine(Root, "client"));
		Directory.CreateDirectory(BootstrapPath);
		if( withLauncher )
		{
			string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../install");
			foreach( string file in Directory.GetFiles(Path.Combine(built, "bootstrap")) )
			{
				File.Copy(file, Path.Combine(BootstrapPath, Path.GetFileName(file)));
			}
			File.Copy(Path.Combine(built, "client/Client.exe"), Path.Combine(Root, "client/Client.exe"));
		}
		File.WriteAllText(Path.Combine(BootstrapPath, "AUMConfiguration.conf"),
			"server=" + Url + "\ntimeout=5000\nmaintenancePage=maintenance.txt\nmanifest=manifest.txt\n");
		myServer = Process.Start(new ProcessStartInfo("sh", "-c 'exec python3 -m http.server " + Port + " -b 127.0.0.1 -d " + ServerPath + " 2>/dev/null'") { UseShellExecute = false });
		for( int tries = 0; ; tries++ )
		{
			try
			{
				new TcpClient("127.0.0.1", Port).Close();
				return;
			}
			catch( SocketException ) when( tries < 100 )
			{
				Thread.Sleep(100);
			}
		}
	}

	public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

	public static int FreePort()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>
	/// Puts a version on the server: each file ("path=content") and the manifest listing it.
	/// </summary>
	public void Publish(string version, bool mandatory, params string[] files)
	{
		StringBuilder manifest = new StringBuilder("version=" + version + "\nmandatory=" + mandatory + "\n");
		foreach( string file in files )
		{
			string[] parts = file.Split('=');
			byte[] data = Encoding.UTF8.GetBytes(parts[1]);
			Write(Path.Combine("server", parts[0]), parts[1]);
			string hash = BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");
			manifest.Append("file=" + parts[0] + "|" + data.Length + "|" + hash + "\n");
		}
		Write("server/manifest.txt", manifest.ToString());
	}

	/// <summary>
	/// Writes a file under the install root.
	/// </summary>
	public void Write(string path, string content)
	{
		string fullPath = Path.Combine(Root, path);
		Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
		File.WriteAllText(fullPath, content);
	}

	public string Read(string path)
	{
		string fullPath = Path.Combine(Root, path);
		return File.Exists(fullPath) ? File.ReadAllText(fullPath) : null;
	}

	public void Dispose()
	{
		myServer.Kill();
		myServer.WaitForExit();
		try
		{
			Directory.Delete(Root, true);
		}
		catch( IOException )
		{
		}
	}
}
