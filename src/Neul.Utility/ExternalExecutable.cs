using System;
using System.Diagnostics;

namespace Neul.Utility
{
	public static class ExternalExecutable
	{
		/// <summary>
		/// Runs the program, if a path is given, handing each output line on as it comes; returns once it has exited.
		/// </summary>
		public static void Run(string path, Action<string> onOutputLine)
		{
			if (string.IsNullOrEmpty(path))
			{
				return;
			}
			using var process = Process.Start(new ProcessStartInfo(path) { RedirectStandardOutput = true });
			string line;
			while ((line = process.StandardOutput.ReadLine()) != null)
			{
				onOutputLine(line);
			}
			process.WaitForExit();
		}
	}
}
