/*
 * Integration tests for the updater and extractor managers. Each test instance starts a Python
 * device script on a temporary path, passes itself to the managers as reporter, and checks what
 * they read back, the lines the script printed and the reports collected. Helpers build managers
 * with fixed settings and turn the extractor's callbacks into awaited results. xUnit makes and
 * disposes a new instance per test, so each test gets its own device, which the tests expect to
 * start with no keys or front-end bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CodeLoader;
using CodeLoaderManagers;
using Neul.FirmwarePackageService;
using Neul.Primitives;
using UeConfiguration;
using Xunit;

/// <summary>
/// Each test drives the managers through a real serial port to a stand-in device of its own.
/// </summary>
public class ManagerTests : IProgress<CodeLoaderReport>, IDisposable
{
	/// <summary>
	/// Chip Gen1, one Application image, keys Application band=8 and Protocol psm=on, and front-end
	/// bytes that the tests expect back as 3 and 4.
	/// </summary>
	const string Full = """{"TargetChip":"Gen1","Images":{"Application":"AQI="},"Configuration":[{"Core":"Application","Key":"band","Value":"8"},{"Core":"Protocol","Key":"psm","Value":"on"}],"FrontEnd":"AwQ="}""";
	/// <summary>
	/// Given to the script as its port path; the reset-tool test reads it as a link and compares
	/// the link's target with this process's open descriptors.
	/// </summary>
	readonly string _port = Path.GetTempFileName();
	/// <summary>
	/// Filled by an event on another thread, so writes and copies take the lock.
	/// </summary>
	readonly List<string> _printed = new();
	readonly List<CodeLoaderReport> _reports = new();
	readonly Process _device;

	public ManagerTests()
	{
		// The script path goes four directories up from the test binary; the script gets the port
		// path and chip Gen1, which the Probe tests depend on.
		_device = Process.Start(new ProcessStartInfo("python3", $"{AppContext.BaseDirectory}../../../../stubs/device.py {_port} Gen1") { RedirectStandardOutput = true });
		_device.OutputDataReceived += (_, line) => { lock (_printed) _printed.Add(line.Data); };
		_device.BeginOutputReadLine();
		// Waits until the script prints its first line, so no test talks to the port before then.
		Printed(1);
	}

	/// <summary>
	/// Called directly rather than through Progress&lt;T&gt;, so reports land in the order they are
	/// made.
	/// </summary>
	void IProgress<CodeLoaderReport>.Report(CodeLoaderReport report) => _reports.Add(report);

	/// <summary>
	/// Kills the script and removes the port path and any package file after every test.
	/// </summary>
	public void Dispose()
	{
		_device.Kill();
		File.Delete(_port);
		File.Delete(_port + ".pkg");
	}

	string[] Printed(int count)
	{
		// Fails if fewer than count lines arrive within five seconds; count includes the first
		// line.
		Assert.True(SpinWait.SpinUntil(() => _printed.Count >= count, 5000));
		// Drops the first line, so results start with the line after it; the copy is taken under
		// the lock.
		lock (_printed) return _printed.Skip(1).ToArray();
	}

	string Package(string json)
	{
		// Every call writes the same file, so the latest package replaces the one before.
		File.WriteAllText(_port + ".pkg", json);
		return _port + ".pkg";
	}

	/// <summary>
	/// One attempt only, so a time-out while connecting fails at once.
	/// </summary>
	static readonly SessionConnectionParameters Connection = new(1, TimeSpan.FromSeconds(2));

	/// <summary>
	/// Empty package text passes an empty path and writes no file; otherwise the default
	/// termination policy and no reset tool apply.
	/// </summary>
	UpdaterManager Updater(string package = Full, SessionTerminationPolicy end = default, string reset = null) =>
		new(_port, package == "" ? "" : Package(package), this, Connection, new(115200), new(16, TimeSpan.FromMilliseconds(1)), reset, end);

	/// <summary>
	/// 16-byte blocks with a zero delay between them.
	/// </summary>
	ExtractorManager Extractor(string reset = null) => new(_port, this, Connection, new(115200), new(16, TimeSpan.Zero), reset, default);

	async Task<UeConfigurationKeyValueItem[]> Keys(FirmwareCoreLogical? core = null)
	{
		UeConfigurationKeyValueItem[] keys = null;
		Action<UeConfigurationSet> read = set => keys = set.Values.ToArray();
		// A null core reads every key, otherwise only that core's; each call makes a new
		// extractor.
		await (core == null ? Extractor().GetAllGeneralConfiguration(read) : Extractor().GetCoreGeneralConfiguration(core.Value, read));
		return keys;
	}

	async Task<byte[]> Fec()
	{
		byte[] data = null;
		await Extractor().GetFec(d => data = d.ToArray());
		return data;
	}

	[Fact]
	public async Task UpdateAllWritesEveryPartAndReadsBack()
	{
		await Updater().UpdateAll(ProgramPolicy.EraseFirst);
		Assert.Equal(FirmwarePackageManager.ReadPackage(Package(Full)).Configuration.Values.ToArray(), await Keys());
		Assert.Equal(new byte[] { 3, 4 }, await Fec());
		// Image reports are named from the core, here Application followed by " image".
		Assert.Contains(new CodeLoaderReport("Application image", new(SectionType.Image, SectionUpdateStatus.Complete)), _reports);
	}

	[Fact]
	public async Task UpdateCoresWritesOnlyTheImages()
	{
		await Updater().UpdateCores(ProgramPolicy.Overwrite);
		// The session re-encodes the image bytes to base64, so the printed line holds the
		// package's own text.
		Assert.Contains("IMAGE Application AQI=", Printed(3));
		// UpdateCores writes no keys or front-end bytes, and a new device holds none.
		Assert.Empty(await Keys());
		Assert.Empty(await Fec());
	}

	[Fact]
	public async Task UpdateGcSetThenReadOneCore()
	{
		await Updater().UpdateGcSet();
		// Only band belongs to the Application core; psm belongs to Protocol.
		Assert.Equal([new(FirmwareCoreLogical.Application, "band", "8")], await Keys(FirmwareCoreLogical.Application));
	}

	[Fact]
	public async Task UpdateFecThenReadIt()
	{
		await Updater().UpdateFec();
		Assert.Equal(new byte[] { 3, 4 }, await Fec());
	}

	[Fact]
	public async Task EraseWithoutPackageClearsTheDevice()
	{
		await Updater().UpdateAll(ProgramPolicy.Overwrite);
		await Updater("").Erase();
		Assert.Empty(await Keys());
		Assert.Empty(await Fec());
	}

	[Fact]
	public async Task ProbeConnectsOnlyToTheRightChip()
	{
		await Updater().Probe();
		// A non-OK answer throws InvalidOperationException; the test expects one when the package
		// targets Gen2 and the device is Gen1.
		await Assert.ThrowsAsync<InvalidOperationException>(() => Updater("""{"TargetChip":"Gen2"}""").Probe());
	}

	[Fact]
	public async Task ResetToolOutputReachesTheReporter()
	{
		await Updater(reset: "uname").Probe();
		// uname prints "Linux" on Linux, and that line must be the first report, marked Unknown
		// and Active.
		Assert.Equal(new CodeLoaderReport("Linux", new(SectionType.Unknown, SectionUpdateStatus.Active)), _reports[0]);
		// A tool that fails to start still leaves the port closed.
		await Assert.ThrowsAnyAsync<Exception>(() => Updater(reset: "/missing").Probe());
		await Assert.ThrowsAnyAsync<Exception>(() => Extractor("/missing").GetFec(_ => { }));
		var terminal = new FileInfo(_port).LinkTarget;
		// Each entry in /proc/self/fd links to a file this process has open; none may point at the
		// port's terminal after the failed starts.
		Assert.DoesNotContain(new DirectoryInfo("/proc/self/fd").GetFileSystemInfos(), fd => fd.LinkTarget == terminal);
	}

	[Theory]
	[InlineData(ProgramPolicy.Overwrite, 2)]
	[InlineData(ProgramPolicy.EraseFirst, 0)]
	public async Task ProgramPolicyDecidesWhatStays(ProgramPolicy policy, int keysLeft)
	{
		// Writes both keys from Full first.
		await Updater().UpdateGcSet();
		// This package has only front-end bytes, so no keys are sent; only EraseFirst removes the
		// two already on the device.
		await Updater("""{"TargetChip":"Gen1","FrontEnd":"AQ=="}""").UpdateAll(policy);
		Assert.Equal(keysLeft, (await Keys()).Length);
	}

	[Fact]
	public async Task TerminationPolicyDecidesWhetherTheLoaderEnds()
	{
		await Updater("", SessionTerminationPolicy.StayInCodeLoader).Probe();
		await Updater("").Probe();
		// Without a package the connect line names chip Any; END follows only the second probe,
		// which uses the default policy.
		Assert.Equal(["CONNECT Any", "CONNECT Any", "END"], Printed(4)[..3]);
	}

	[Fact]
	public void ReadPackageGivesEmptyPartsForWhatIsLeftOut()
	{
		// "{}" leaves every part out, and each missing part must read as empty, with chip Any.
		Assert.Equal(PackageInfo.Empty, FirmwarePackageManager.ReadPackage(Package("{}")));
	}
}
