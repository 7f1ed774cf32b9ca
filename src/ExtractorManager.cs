/*
 * Reads data back from a device over a code loader session: its FEC bytes, the configuration keys
 * of one core, or all configuration keys. Each public method passes its read step to RunOperation.
 * RunOperation opens the endpoint, creates a session, runs the reset executable and establishes
 * comms, and only then runs the step. The Do methods therefore rely on _codeLoaderSession having
 * been set just before they run. Results leave through callbacks the caller supplies, and the
 * configuration readers wrap the keys in a set whose definition set is empty.
 */
using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Threading.Tasks;
using Neul.Primitives;
using Neul.FirmwarePackageService;
using UeConfiguration;
using CodeLoader;
using Neul.Utility;

namespace CodeLoaderManagers
{
	public class ExtractorManager
	{
		private readonly IProgress<CodeLoaderReport> _codeLoaderReporter;
		private readonly SessionConnectionParameters _connectionMode;
		private readonly string _pathToExternalResetUtility;
		private readonly EndpointBaudParameters _baudParameters;
		private readonly EndpointThrottlingParameters _throttling;
		/// <summary>
		/// Replaced with a new session on every RunOperation call; the Do methods read it, so they
		/// only work inside a running operation.
		/// </summary>
		private CodeLoaderSession _codeLoaderSession;
		private readonly SessionTerminationPolicy _endPolicy;

		public ExtractorManager(string portAddress,
			IProgress<CodeLoaderReport> reporter,
			SessionConnectionParameters sessionConnectionParameters,
			EndpointBaudParameters endpointBaudParameters,
			EndpointThrottlingParameters endpointThrottlingParameters,
			string resetScript,
			SessionTerminationPolicy endPolicy)
		{
			PortAddress = portAddress;
			_codeLoaderReporter = reporter;
			_connectionMode = sessionConnectionParameters;
			_baudParameters = endpointBaudParameters;
			_throttling = endpointThrottlingParameters;
			_pathToExternalResetUtility = resetScript;
			_endPolicy = endPolicy;
		}

		public string PortAddress { get; set; }

		/// <summary>
		/// Each string the utility passes back is forwarded to the reporter with an unknown section
		/// type and an active status.
		/// </summary>
		private void RunAnyResetExecutable()
		{
			ExternalExecutable.Run(_pathToExternalResetUtility, (str) =>
			{
				_codeLoaderReporter.Report(new CodeLoaderReport(str, new CodeLoaderStatus(CodeLoader.SectionType.Unknown, CodeLoader.SectionUpdateStatus.Active)));
			});
		}

		/// <summary>
		/// Cancellation is swallowed, so the method returns normally, while any other exception
		/// propagates; in both cases the finally block closes the endpoint. The reset executable
		/// runs after the session is created and before EstablishCommsAsync, and the session is
		/// ended only when the policy is ExitCodeloader.
		/// </summary>
		private async Task RunOperation(Func<Task> operation)
		{
			var endPoint = new CodeLoaderEndpoint(PortAddress, _baudParameters, _throttling);
			endPoint.Open(CodeLoaderBaud.DataBaud);
			try
			{
				_codeLoaderSession = CodeLoaderSession.NewSession(endPoint, _codeLoaderReporter);
				RunAnyResetExecutable();
				// No chip type is known when only reading, so the default ChipType value is passed
				// to the handshake.
				await _codeLoaderSession.EstablishCommsAsync(_connectionMode, default(ChipType));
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

		public async Task GetFec(Action<ImmutableArray<byte>> setFecDataFn)
		{
			await RunOperation(() => DoGetFec(setFecDataFn));
		}

		private async Task DoGetFec(Action<ImmutableArray<byte>> setFecDataFn)
		{
			IEnumerable<byte> data = await _codeLoaderSession.GetFecAsync();
			setFecDataFn(data.ToImmutableArray());
		}

		public async Task GetCoreGeneralConfiguration(FirmwareCoreLogical core, Action<UeConfigurationSet> setConfigFn)
		{
			// If the operation is cancelled, the callback never runs and data keeps this default
			// array, which is still wrapped in a set and handed to setConfigFn.
			ImmutableArray<UeConfigurationKeyValueItem> data = new ImmutableArray<UeConfigurationKeyValueItem>();
			await RunOperation(() => DoGetCoreKeys(core, (keys) => { data = keys; }));
			UeConfigurationSet set = new UeConfigurationSet(new UeConfigurationDefinitionSet(string.Empty, string.Empty, ImmutableArray<UeConfigurationDefinition>.Empty), data);
			setConfigFn(set);
		}

		private async Task DoGetCoreKeys(FirmwareCoreLogical core,Action<ImmutableArray<UeConfigurationKeyValueItem>> setKeysFn)
		{
			IEnumerable<UeConfigurationKeyValueItem> data = await _codeLoaderSession.GetCoreKeysAsync(core);
            setKeysFn(data.ToImmutableArray());
        }

        public async Task GetAllGeneralConfiguration(Action<UeConfigurationSet> setConfigFn)
        {
            ImmutableArray<UeConfigurationKeyValueItem> data = new ImmutableArray<UeConfigurationKeyValueItem>();
            await RunOperation(() => DoGetAllKeys((keys) => { data = keys; }));
            UeConfigurationSet set = new UeConfigurationSet(new UeConfigurationDefinitionSet(string.Empty, string.Empty,
                ImmutableArray<UeConfigurationDefinition>.Empty), data);
            setConfigFn(set);
        }

        private async Task DoGetAllKeys(Action<ImmutableArray<UeConfigurationKeyValueItem>> setKeysFn)
        {
            IEnumerable<UeConfigurationKeyValueItem> data = await _codeLoaderSession.GetAllKeysAsync();
            setKeysFn(data.ToImmutableArray());
        }
    }
}
