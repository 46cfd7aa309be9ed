/*
 * Reads the update settings file into the page paths kept here and into MultiIPUtil's shared
 * timeout and server list, so creating one sets those statics for every later download. The same
 * key=value reader also parses manifests.
 */
namespace org.fentetix.cmcf.aum
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	using org.fentetix.cmcf.aum.dm;
	using org.fentetix.cmcf.aum.utilities;

	/// <summary>
	/// The update server's settings, read from AUMConfiguration.conf in the bootstrap's folder.
	/// The server addresses and the timeout go to MultiIPUtil.
	/// </summary>
	public class AUMConfiguration
	{
		public const string FILE_NAME = "AUMConfiguration.conf";

		public string MaintenancePage { get; private set; }
		public string ManifestPage { get; private set; }

		public AUMConfiguration(string path)
		{
			List<string> servers = new List<string>();
			try
			{
				// Any read, format or number failure lands in the catch below and comes out as a
				// ConfigurationErrorException naming the file.
				foreach( KeyValuePair<string, string> setting in readSettings(File.ReadAllText(path)) )
				{
					switch( setting.Key )
					{
						// Each server line adds an address in file order. For the other keys the
						// last line wins, and unknown keys are skipped.
						case "server": servers.Add(setting.Value); break;
						case "timeout": MultiIPUtil.TimeoutInterval = int.Parse(setting.Value); break;
						case "maintenancePage": MaintenancePage = setting.Value; break;
						case "manifest": ManifestPage = setting.Value; break;
					}
				}
			}
			catch( Exception ex )
			{
				throw new ConfigurationErrorException("Unable to read the update configuration " + path + ": " + ex.Message, ex);
			}
			if( servers.Count == 0 )
			{
				throw new ConfigurationErrorException("No update server is set in " + path + ".", null);
			}
			MultiIPUtil.ServerAddresses = servers.ToArray();
		}

		/// <summary>
		/// Reads "key=value" lines, skipping blank lines and those starting with #.
		/// </summary>
		internal static List<KeyValuePair<string, string>> readSettings(string text)
		{
			List<KeyValuePair<string, string>> settings = new List<KeyValuePair<string, string>>();
			// Trim drops a trailing carriage return, so CRLF files read the same. Only the first
			// '=' splits, so "manifest = a=b" gives key "manifest" and value "a=b".
			foreach( string rawLine in text.Split('\n') )
			{
				string line = rawLine.Trim();
				if( (line.Length > 0) && !(line.StartsWith("#")) )
				{
					int separator = line.IndexOf('=');
					if( separator < 0 )
					{
						throw new FormatException("Not a key=value line: " + line);
					}
					settings.Add(new KeyValuePair<string, string>(line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim()));
				}
			}
			return settings;
		}
	}
}
