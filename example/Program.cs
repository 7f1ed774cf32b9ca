/*
 * Runs one session against a device from the command line: probe, a full update with erase first,
 * then printing all configuration keys, the Application core's keys and the front-end bytes, then
 * an erase and the front-end bytes again. Both managers share one console reporter and the same
 * link settings, and each step is awaited before the next.
 */
using System;
using System.Linq;
using CodeLoader;
using CodeLoaderManagers;
using Neul.Primitives;
using UeConfiguration;

// Usage: dotnet run --project example -- PORT PACKAGE [RESET_TOOL]
var reporter = new Progress<CodeLoaderReport>(report => Console.WriteLine($"  {report.Status.Section} {report.Status.Status}: {report.Message}"));
// Three tries to reach the loader, each answer waited for up to two seconds.
var connection = new SessionConnectionParameters(3, TimeSpan.FromSeconds(2));
var baud = new EndpointBaudParameters(115200);
var throttling = new EndpointThrottlingParameters(256, TimeSpan.FromMilliseconds(1));
string resetTool = args.Length > 2 ? args[2] : null;
var updater = new UpdaterManager(args[0], args[1], reporter, connection, baud, throttling, resetTool, SessionTerminationPolicy.ExitCodeloader);
var extractor = new ExtractorManager(args[0], reporter, connection, baud, throttling, resetTool, SessionTerminationPolicy.ExitCodeloader);

void Print(string title, UeConfigurationSet set) => Console.WriteLine($"{title}: {string.Join(", ", set.Values.Select(item => $"{item.Core}.{item.Key}={item.Value}"))}");
// Hex comes out uppercase without separators, so bytes 3 and 4 print as [0304].
void PrintFec(System.Collections.Immutable.ImmutableArray<byte> data) => Console.WriteLine($"Front end: [{Convert.ToHexString(data.AsSpan())}]");

await updater.Probe();
Console.WriteLine("Probe: connected");
await updater.UpdateAll(ProgramPolicy.EraseFirst);
await extractor.GetAllGeneralConfiguration(set => Print("All keys", set));
await extractor.GetCoreGeneralConfiguration(FirmwareCoreLogical.Application, set => Print("Application keys", set));
await extractor.GetFec(PrintFec);
await updater.Erase();
await extractor.GetFec(PrintFec);
