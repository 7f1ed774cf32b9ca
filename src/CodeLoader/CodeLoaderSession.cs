using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Neul.FirmwarePackageService;
using Neul.Primitives;
using UeConfiguration;

namespace CodeLoader
{
	/// <summary>
	/// Talks the loader's line protocol: one request line, one answer line, "OK" and its fields or
	/// "ERROR" and a reason. Each request is reported as Active, then as Complete once answered.
	/// </summary>
	public class CodeLoaderSession
	{
		private readonly CodeLoaderEndpoint _endpoint;
		private readonly IProgress<CodeLoaderReport> _reporter;
		private TimeSpan _replyTimeout;

		private CodeLoaderSession(CodeLoaderEndpoint endpoint, IProgress<CodeLoaderReport> reporter)
		{
			_endpoint = endpoint;
			_reporter = reporter;
		}

		public static CodeLoaderSession NewSession(CodeLoaderEndpoint endpoint, IProgress<CodeLoaderReport> reporter)
		{
			return new CodeLoaderSession(endpoint, reporter);
		}

		/// <summary>
		/// Asks for the loader again on a time-out, up to the given number of attempts in all.
		/// </summary>
		public async Task EstablishCommsAsync(SessionConnectionParameters parameters, ChipType chip)
		{
			_replyTimeout = parameters.ReplyTimeout;
			for (int attempt = 1; ; attempt++)
			{
				try
				{
					await RequestAsync(SectionType.Unknown, "Connect", "CONNECT " + chip);
					return;
				}
				catch (TimeoutException) when (attempt < parameters.Attempts)
				{
				}
			}
		}

		/// <summary>
		/// Leaves the loader; it sends no answer.
		/// </summary>
		public void EndCommunicationSession()
		{
			_endpoint.WriteLine("END");
		}

		public Task EraseChipAsync()
		{
			return RequestAsync(SectionType.Unknown, "Erase", "ERASE");
		}

		public async Task UpdateAllAsync(PackageInfo package, ProgramPolicy policy)
		{
			if (policy == ProgramPolicy.EraseFirst)
			{
				await EraseChipAsync();
			}
			foreach (var image in package.Images)
			{
				await RequestAsync(SectionType.Image, image.Key + " image", $"IMAGE {image.Key} {Convert.ToBase64String(image.Value.AsSpan())}");
			}
			if (!package.Configuration.Values.IsEmpty)
			{
				await UpdateGcSetAsync(package);
			}
			if (!package.FrontEnd.IsEmpty)
			{
				await UpdateFecConfigAsync(package);
			}
		}

		public async Task UpdateGcSetAsync(PackageInfo package)
		{
			foreach (var item in package.Configuration.Values)
			{
				await RequestAsync(SectionType.Configuration, $"{item.Core} key {item.Key}", $"SETKEY {item.Core} {item.Key} {item.Value}");
			}
		}

		public Task UpdateFecConfigAsync(PackageInfo package)
		{
			return RequestAsync(SectionType.FrontEnd, "Front-end data", "SETFEC " + Convert.ToBase64String(package.FrontEnd.AsSpan()));
		}

		public async Task<IEnumerable<byte>> GetFecAsync()
		{
			string[] fields = await RequestAsync(SectionType.FrontEnd, "Front-end data", "GETFEC");
			return Convert.FromBase64String(fields[0]);
		}

		public Task<IEnumerable<UeConfigurationKeyValueItem>> GetCoreKeysAsync(FirmwareCoreLogical core)
		{
			return GetKeysAsync(core + " keys", "GETKEYS " + core);
		}

		public Task<IEnumerable<UeConfigurationKeyValueItem>> GetAllKeysAsync()
		{
			return GetKeysAsync("All keys", "GETKEYS");
		}

		/// <summary>
		/// The answer's fields are core, key and value triples.
		/// </summary>
		private async Task<IEnumerable<UeConfigurationKeyValueItem>> GetKeysAsync(string message, string request)
		{
			string[] fields = await RequestAsync(SectionType.Configuration, message, request);
			return fields.Chunk(3).Select(item => new UeConfigurationKeyValueItem(Enum.Parse<FirmwareCoreLogical>(item[0]), item[1], item[2]));
		}

		/// <summary>
		/// Sends one request and returns the answer's fields after "OK"; throws on "ERROR".
		/// </summary>
		private async Task<string[]> RequestAsync(SectionType section, string message, string request)
		{
			_reporter.Report(new CodeLoaderReport(message, new CodeLoaderStatus(section, SectionUpdateStatus.Active)));
			string[] answer = await Task.Run(() =>
			{
				_endpoint.WriteLine(request);
				return _endpoint.ReadLine(_replyTimeout).Split(' ');
			});
			if (answer[0] != "OK")
			{
				throw new InvalidOperationException(string.Join(' ', answer));
			}
			_reporter.Report(new CodeLoaderReport(message, new CodeLoaderStatus(section, SectionUpdateStatus.Complete)));
			return answer[1..];
		}
	}
}
