// Stand-in for the remote-desktop program that the support server serves (Anydesk, AnyplaceControl):
// when started, it appends its own path as one line to remote-client.log in the temp folder and prints it.
using System;
using System.IO;

class RemoteClient
{
	static void Main()
	{
		string line = Environment.GetCommandLineArgs()[0];
		File.AppendAllText(Path.Combine(Path.GetTempPath(), "remote-client.log"), line + Environment.NewLine);
		Console.WriteLine(line);
	}
}
