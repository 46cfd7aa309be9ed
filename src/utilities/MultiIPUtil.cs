namespace org.fentetix.cmcf.aum.utilities
{
	using System;
	using System.IO;
	using System.Net;

	/// <summary>
	/// Fetches paths from the update servers, trying the configured addresses one after another
	/// until one answers.
	/// </summary>
	public static class MultiIPUtil
	{
		/// <summary>
		/// Milliseconds to wait for a server's answer; set in AUMConfiguration.conf.
		/// </summary>
		public static int TimeoutInterval = 30000;

		/// <summary>
		/// Base addresses of the update servers, in the order they are tried; set in AUMConfiguration.conf.
		/// </summary>
		public static string[] ServerAddresses = new string[0];

		/// <summary>
		/// No server answered within TimeoutInterval.
		/// </summary>
		public class ConnectionTimedOutException : Exception
		{
			public ConnectionTimedOutException(string message, Exception innerException) : base(message, innerException) {}
		}

		/// <summary>
		/// Downloads a path from the first server that answers.
		/// </summary>
		/// <param name="path">Path relative to a server's base address</param>
		/// <returns>The body of the answer</returns>
		/// <exception cref="WebException">With a Response when a server answered with an error,
		/// without one when no server answered at all</exception>
		/// <exception cref="ConnectionTimedOutException">When the last server tried timed out</exception>
		public static byte[] download(string path)
		{
			WebException lastError = null;
			foreach( string server in ServerAddresses )
			{
				try
				{
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(server), path));
					request.Timeout = TimeoutInterval;
					request.ReadWriteTimeout = TimeoutInterval;
					using( WebResponse response = request.GetResponse() )
					using( MemoryStream body = new MemoryStream() )
					{
						response.GetResponseStream().CopyTo(body);
						return body.ToArray();
					}
				}
				catch( WebException ex )
				{
					// an error answer comes from a server that is up, so no other is asked
					if( ex.Response != null )
					{
						throw;
					}
					lastError = ex;
				}
			}
			if( lastError.Status == WebExceptionStatus.Timeout )
			{
				throw new ConnectionTimedOutException("No update server answered within " + TimeoutInterval + " ms.", lastError);
			}
			throw lastError;
		}
	}
}
