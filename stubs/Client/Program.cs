// Stand-in for the client application that the launcher guards: it shows what it was started with
// and leaves the same line in started.txt in its working folder.
using System;
using System.IO;

class Program
{
	static void Main(string[] args)
	{
		string line = "Client started in " + Environment.CurrentDirectory + " with: " + string.Join(" ", args);
		Console.WriteLine(line);
		File.WriteAllText("started.txt", line);
	}
}
