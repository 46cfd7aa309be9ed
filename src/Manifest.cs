namespace org.fentetix.cmcf.aum
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// A version's manifest: "version=", "mandatory=" and one "file=path|size|sha256" line a file,
	/// paths relative to the install root.
	/// </summary>
	public class Manifest
	{
		public const string FILE_NAME = "manifest.txt";

		public string Text { get; private set; }
		public Version Version { get; private set; }
		public bool Mandatory { get; private set; }
		public List<ManifestFile> Files { get; private set; }

		public Manifest(string text)
		{
			Text = text;
			Version = new Version(0, 0, 0, 0);
			Files = new List<ManifestFile>();
			foreach( KeyValuePair<string, string> setting in AUMConfiguration.readSettings(text) )
			{
				switch( setting.Key )
				{
					case "version": Version = new Version(setting.Value); break;
					case "mandatory": Mandatory = bool.Parse(setting.Value); break;
					case "file":
						string[] parts = setting.Value.Split('|');
						Files.Add(new ManifestFile(parts[0], long.Parse(parts[1]), parts[2]));
						break;
				}
			}
		}
	}

	/// <summary>
	/// One file of a manifest.
	/// </summary>
	public class ManifestFile
	{
		public string Path { get; private set; }
		public long Size { get; private set; }
		public string Hash { get; private set; }

		public ManifestFile(string path, long size, string hash)
		{
			Path = path;
			Size = size;
			Hash = hash;
		}
	}
}
