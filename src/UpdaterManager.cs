/*
 * Writes firmware to a device over a code loader session: the whole package, only the cores, the
 * general configuration set, or the FEC config. It can also erase the chip or make a bare
 * connection probe. Every public action goes through RunOperation, which opens the endpoint,
 * creates a session, runs the reset executable and establishes comms before the action runs. The
 * handshake uses the package's target chip. The package is fixed at construction, either read from
 * a file path or given directly, and each action reads it from PackageInfo.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Neul.Primitives;
using Neul.FirmwarePackageService;
using UeConfiguration;
using CodeLoader;
using Neul.Utility;

namespace CodeLoaderManagers
{
	public class UpdaterManager
	{
		private readonly IProgress<CodeLoaderReport> _codeLoaderReporter;
		private readonly SessionConnectionParameters _connectionMode;
		private readonly string _pathToExternalResetUtility;
		private CodeLoaderSession _codeLoaderSession;
        private readonly EndpointBaudParameters _baudParameters;
		private readonly EndpointThrottlingParameters _throttling;
		private readonly SessionTerminationPolicy _endPolicy;

		/// <summary>
		/// A null or empty path gives PackageInfo.Empty without touching the file system; any other
		/// path is read as a package before the main constructor runs.
		/// </summary>
		public UpdaterManager(string portAddress,
                              string firmwarePackagePath,
                              IProgress<CodeLoaderReport> codeLoaderReporter,
                              SessionConnectionParameters connectionMode,
                              EndpointBaudParameters baudParameters,
                              EndpointThrottlingParameters throttling,
                              string pathToExternalResetUtility,
                              SessionTerminationPolicy endPolicy)
            : this(portAddress,   
                  string.IsNullOrEmpty(firmwarePackagePath)
                  ?PackageInfo.Empty:FirmwarePackageManager.ReadPackage(firmwarePackagePath)
                , codeLoaderReporter,
                connectionMode,
                baudParameters,
                throttling,
                pathToExternalResetUtility,
                endPolicy)
		{
        }
        
        public string PortAddress { get; set; } = string.Empty;

        public PackageInfo PackageInfo { get; } = PackageInfo.Empty;

		public UpdaterManager(string portAddress,
                              PackageInfo info,
                              IProgress<CodeLoaderReport> codeLoaderReporter,
                              SessionConnectionParameters connectionMode,
                              EndpointBaudParameters baudParameters,
                              EndpointThrottlingParameters throttling,
                              string pathToExternalResetUtility,
                              SessionTerminationPolicy endPolicy)
        {
			PortAddress = portAddress;
			_codeLoaderReporter = codeLoaderReporter;
			_connectionMode = connectionMode;
            _baudParameters = baudParameters;
            _throttling = throttling;
            _pathToExternalResetUtility = pathToExternalResetUtility;
			_endPolicy = endPolicy;
			PackageInfo = info;
		}

		/// <summary>
		/// Cancellation is swallowed, so callers see a normal return; other exceptions propagate
		/// after the endpoint is closed. The session is ended only under ExitCodeloader, and the
		/// session field is replaced on every call.
		/// </summary>
		private async Task RunOperation(Func<Task> operation)
		{
			var endPoint = new CodeLoaderEndpoint(PortAddress, _baudParameters, _throttling);
			endPoint.Open(CodeLoaderBaud.DataBaud);
			try
			{
				_codeLoaderSession = CodeLoaderSession.NewSession(endPoint, _codeLoaderReporter);
				RunAnyResetExecutable();
				// Unlike the read-only manager, this handshake is given the target chip of the
				// loaded package.
				await _codeLoaderSession.EstablishCommsAsync(_connectionMode, PackageInfo.TargetChip);
				await operation();
				if (_endPolicy == SessionTerminationPolicy.ExitCodeloader)
				{
					_codeLoaderSession.EndCommunicationSession();
				}
			}
			catch (OperationCanceledException)
			{
			}
			finally
			{
				endPoint.Close();
			}
		}

		public async Task UpdateAll(ProgramPolicy programPolicy)
		{
			await RunOperation(() => DoUpdateAll(programPolicy));
		}

		private async Task DoUpdateAll(ProgramPolicy programPolicy)
		{
			await _codeLoaderSession.UpdateAllAsync(PackageInfo, programPolicy);
		}

		public async Task UpdateCores(ProgramPolicy programPolicy)
		{
			await RunOperation(() => DoUpdateCores(programPolicy));
		}

		/// <summary>
		/// Strips the configuration and the front-end image from the package, so UpdateAllAsync is
		/// given only the core parts.
		/// </summary>
		private async Task DoUpdateCores(ProgramPolicy programPolicy)
		{
			var justCore = PackageInfo
				.WithConfiguration(UeConfigurationSet.Empty)
                .WithFrontEnd(ImmutableArray<byte>.Empty);
			await _codeLoaderSession.UpdateAllAsync(justCore, programPolicy);
		}

		private async Task DoErase()
		{
			await _codeLoaderSession.EraseChipAsync();
		}

		public async Task Erase()
		{
			await RunOperation(DoErase);
		}

		private async Task DoUpdateGcSet()
		{
			await _codeLoaderSession.UpdateGcSetAsync(PackageInfo);
		}

		public async Task UpdateGcSet()
		{
			await RunOperation(DoUpdateGcSet);
		}

		private async Task DoUpdateFec()
		{
			await _codeLoaderSession.UpdateFecConfigAsync(PackageInfo);
		}

		public async Task UpdateFec()
		{
			await RunOperation(DoUpdateFec);
		}

		/// <summary>
		/// Does no device work; the short delay only lets Probe exercise connection, reset and
		/// handshake on their own.
		/// </summary>
		private async Task DoProbe()
		{
			await Task.Delay(TimeSpan.FromMilliseconds(10));
		}

		public async Task Probe()
		{
			await RunOperation(DoProbe);
		}

		/// <summary>
		/// Public here, so a caller can trigger the reset utility without opening a session; each
		/// string passed back is reported as active with an unknown section.
		/// </summary>
		public void RunAnyResetExecutable()
		{
			ExternalExecutable.Run(_pathToExternalResetUtility, (str) =>
			{
                _codeLoaderReporter.Report(new CodeLoaderReport(str, new CodeLoaderStatus(CodeLoader.SectionType.Unknown, CodeLoader.SectionUpdateStatus.Active)));
			});
		}

		/// <summary>
		/// Leaves the reporter, connection settings and reset path unset; PortAddress and
		/// PackageInfo keep their empty initial values.
		/// </summary>
		private UpdaterManager()
		{
		}

		/// <summary>
		/// A shared placeholder instance built with the private constructor, so it has no reporter,
		/// connection settings or reset path.
		/// </summary>
		public static UpdaterManager Invalid { get; } = new UpdaterManager();
	}
}
