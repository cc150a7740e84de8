/*
 * Runs each built program as its own process through Programs.Run, typing scripted input, then
 * checks the exit code, the report file written in the working folder, or the printed trace lines.
 * The Tester and VCI tests depend on the stubs: environment variables feed the server and database
 * lookups, suppression depths are logged, and simulated bus frames are printed with timestamps.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

public class QuickBaseTesterTests
{
	[Fact]
	public void StartsAndExits()
	{
		Assert.Equal(0, Programs.Run("QuickBaseTester").nExitCode);
	}
}

public class TesterTests
{
	[Fact]
	public void WritesReportInCurrentFolder()
	{
		// TestBase.log is looked for in the working folder, so each run gets a new empty folder
		// and no older log can satisfy the checks.
		string szFolder = Directory.CreateTempSubdirectory().FullName;
		// The stub's Get_c_szServer and Get_c_szDataBase read these variables and give "" when
		// they are unset, so fixed values make the log lines predictable.
		Dictionary<string, string> environment = new Dictionary<string, string> { ["TESTBASE_SERVER"] = "results-host", ["TESTBASE_DATABASE"] = "results-db" };
		Assert.Equal(0, Programs.Run("Tester", "", szFolder, environment).nExitCode);

		string szLog = File.ReadAllText(Path.Combine(szFolder, "TestBase.log"));
		Assert.Contains("Standard Out '" + RuntimeInformation.OSDescription + "'", szLog);
		Assert.Contains("Get_c_szServer   'results-host'", szLog);
		Assert.Contains("Get_c_szDataBase 'results-db'", szLog);
		// Assert.Contains matches text literally, so this looks for the characters "Response.*"
		// themselves.
		Assert.Contains("Response.*", szLog);
		// Suppress logs the depth after adding one, Unsuppress after taking one off, so "1 2 1 0"
		// means two nested suppressions undone in order; an Unsuppress at depth 0 would log
		// FAILED.
		Assert.Equal("1 2 1 0", string.Join(" ", Regex.Matches(szLog, @"depth (\d+)").Select(m => m.Groups[1].Value)));
		Assert.DoesNotContain("FAILED", szLog);
	}
}

public class VCITesterTests
{
	[Fact]
	public void TracesEveryCanFrame()
	{
		string szOutput = Programs.Run("TestBaseVCI_CSharp_Tester", "1\n2\n0\n100000\n3\n").szOutput;
		// Captures the timestamp and first data byte of each traced CAN frame.
		MatchCollection frames = Regex.Matches(szOutput, @"time=(\d+), data\[0\]=(\d+)");
		Assert.Equal(new[] { "1", "2", "3" }, frames.Select(m => m.Groups[2].Value));
		List<long> times = frames.Select(m => long.Parse(m.Groups[1].Value)).ToList();
		// Stub timestamps are microseconds from the port's Stopwatch, taken when each frame is
		// queued, so later frames must carry larger values.
		Assert.True(times[0] < times[1] && times[1] < times[2], string.Join(" ", times));
	}

	[Fact]
	public void TracesEveryLinFrame()
	{
		string szOutput = Programs.Run("TestBaseVCI_CSharp_Tester", "1\n2\n2\n").szOutput;
		IEnumerable<string> data = Regex.Matches(szOutput, @"id=0x10, DLC=8, data=(\d+)").Select(m => m.Groups[1].Value);
		// Exactly 100 frames with id 0x10 are expected, with first data bytes 1 to 100 in order.
		Assert.Equal(Enumerable.Range(1, 100).Select(n => n.ToString()), data);
	}

	[Fact]
	public void RefusesChannelTheDeviceLacks()
	{
		string szOutput = Programs.Run("TestBaseVCI_CSharp_Tester", "1\n9\n0\n").szOutput;
		// The stub has four channels, so channel 9 must print a nonzero hex return code, and the
		// send thread must never start.
		Assert.Matches("激活通道9返回[1-9A-F]", szOutput);
		Assert.DoesNotContain("报文发送线程启动", szOutput);
	}
}
