// Stand-in for BDTM, another program that the bootstrap reaches through .NET Remoting.  It answers
// in this process: its build date is this assembly's build time.
namespace org.fentetix.cmcf.bdtm
{
	using System;
	using System.IO;

	/// <summary>
	/// Stand-in for the BDTM remoting interface.
	/// </summary>
	public class BDTMRemotingInterface
	{
		public static BDTMRemotingInterface getInterface()
		{
			return new BDTMRemotingInterface();
		}

		public DateTime bdtmBuildDate()
		{
			return File.GetLastWriteTime(typeof(BDTMRemotingInterface).Assembly.Location);
		}
	}

	/// <summary>
	/// BDTM can't be reached.
	/// </summary>
	public class BDTMUnavailableException : Exception
	{
		public BDTMUnavailableException(string message) : base(message) {}
	}
}
