using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

// Starts a program from its build output (copied beside the tests), types the input and reads what it prints.
static class Programs
{
	public static (int nExitCode, string szOutput) Run(string szName, string szInput = "", string szFolder = null, Dictionary<string, string> environment = null)
	{
		ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, szName + ".dll"))
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			WorkingDirectory = szFolder ?? AppContext.BaseDirectory,
		};
		foreach (KeyValuePair<string, string> variable in environment ?? new Dictionary<string, string>())
			info.Environment[variable.Key] = variable.Value;
		using Process process = Process.Start(info);
		process.StandardInput.Write(szInput);
		// Closing input gives the program end of input once the typed lines run out, instead of
		// leaving it waiting.
		process.StandardInput.Close();
		// Reading all output before waiting keeps a full output pipe from blocking the program
		// while WaitForExit never returns.
		string szOutput = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return (process.ExitCode, szOutput);
	}
}
