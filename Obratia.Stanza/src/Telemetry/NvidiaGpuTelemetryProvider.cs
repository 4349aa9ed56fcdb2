/*
 * Polls nvidia-smi's XML report every 15 seconds in a background task on Windows or Linux. It
 * stores each GPU's utilisation figures in a dictionary and exposes each figure as an observable
 * gauge on one Meter. GetBestNvEncDeviceId reads the same dictionary to pick the GPU whose encoder
 * is least busy. GetStats, ProcessStats and the dictionary are shared by the loop and by on-demand
 * calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace Obratia.Stanza.Telemetry
{
	public class NvidiaGpuTelemetryProvider
	{
		private readonly Task _task;
		private bool _isRunning = false;
		private string _systemInfo;
		private readonly ILogger<NvidiaGpuTelemetryProvider> _logger;

		/// <summary>
		/// Keys look like "GPU1.encoder_util", one-based. Values are percentages.
		/// </summary>
		private readonly ConcurrentDictionary<string, double> _meters = new();

		public static readonly string NvidiaGpuTelemetryMeterName = "Obratia.NvidiaGpu";
		private static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(15);
		private readonly CancellationTokenSource _cts = new();

		private static readonly Meter MyMeter = new(NvidiaGpuTelemetryMeterName, "1.0");

		public NvidiaGpuTelemetryProvider(ILogger<NvidiaGpuTelemetryProvider> logger)
		{
			_logger = logger;

			// On other platforms no polling starts, so _task stays null and _isRunning stays
			// false.
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
				return;

			_isRunning = true;
			_task = RunStatsTask();
		}

		/// <summary>
		/// Cancelling the token aborts a pending delay or read, which ends the polling loop.
		/// </summary>
		~NvidiaGpuTelemetryProvider()
		{
			_isRunning = false;
			_cts.Cancel();
		}

		public async Task<int?> GetBestNvEncDeviceId()
		{
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
				return null;

			// When the loop is not running or has not collected anything yet, one synchronous poll
			// fills the dictionary first.
			if (!_isRunning || !_meters.Any())
			{
				await GetStats();
			}

			// A fully loaded encoder (100) is excluded, and the lowest load wins. Example: 20 on
			// GPU1 and 5 on GPU2 picks "GPU2.encoder_util".
			var candidates = _meters.Where(kvp => kvp.Key.EndsWith("encoder_util") && kvp.Value < 100.0);
			if (!candidates.Any())
			{
				return null;
			}

			var bestNvEnc = candidates.OrderBy(kvp => kvp.Value).First().Key;

			Console.WriteLine("best nvenc: " + bestNvEnc);

			// Character 3 is the digit after "GPU", so "GPU2…" gives 2, and subtracting 1 returns
			// the zero-based index 1.
			if (int.TryParse(bestNvEnc.Substring(3, 1), out var n))
			{
				return n - 1;
			}

			return null;
		}

		private async Task<bool> GetStats()
		{
			var proc = new Process
			{
				StartInfo =
				{
					FileName = "nvidia-smi",
					Arguments = "-q -x",
					UseShellExecute = false,
					RedirectStandardOutput = true,
					CreateNoWindow = true
				}
			};
			try
			{
				try
				{
					if (!proc.Start())
					{
						Console.Error.WriteLine($"nvidia-smi returned {proc.ExitCode}");
						// On exit code 127 or 9009, _isRunning is cleared so later calls stop
						// relying on the loop.
						switch (proc.ExitCode)
						{
							case 127:
							case 9009:
								_isRunning = false;
								break;
						}

						return false;
					}
				}
				catch (Win32Exception)
				{
					// failed to start process
					return false;
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine(ex.Message + " " + ex.StackTrace);
					return true;
				}

				try
				{
					// Output is read fully before parsing. Any read or parse failure is ignored
					// and the poll still returns true.
					var sb = await proc.StandardOutput.ReadToEndAsync(_cts.Token);
					ProcessStats(sb);
				}
				catch (Exception)
				{
				}

				return true;
			}
			finally
			{
				proc?.Dispose();
			}
		}

		private async Task RunStatsTask()
		{
			while (_isRunning)
			{
				var polled = await GetStats();
				if (!polled)
				{
					_isRunning = false;
					break;
				}

				// Cancelling _cts makes this delay throw, which ends the task.
				await Task.Delay(UpdateInterval, _cts.Token);
			}
		}

		private void ProcessStats(string output)
		{
			var xDoc = XDocument.Parse(output);
			if (xDoc?.Root is null)
				return;

			var index = 0;
			foreach (var xElement in xDoc.Root.Elements().Where(e => e.Name == "gpu"))
			{
				var xId = xElement.Attribute("id");
				var xProductName = xElement.Element("product_name");
				var productName = xProductName?.Value;

				// An empty _systemInfo marks the first processed report, so GPU names and system
				// details are logged only once.
				if (string.IsNullOrEmpty(_systemInfo))
				{
					_logger.LogInformation("GPU {index}: {name}", index, productName);
				}

				var xUtilization = xElement.Element("utilization");
				if (xUtilization is not null)
				{
					foreach (var xMeter in xUtilization.Elements())
					{
						// Trim('%') strips only the percent sign, and TryParse accepts trailing
						// spaces, so "35 %" parses as 35. Non-numeric entries are skipped.
						if (double.TryParse(xMeter.Value.Trim('%'), out var val))
						{
							var meterName = $"GPU{index + 1}.{xMeter.Name}";
							if (!_meters.ContainsKey(meterName))
							{
								_meters.TryAdd(meterName, val);
								// Each gauge is registered once per name and reads the dictionary
								// on each observation, so later polls only update the value.
								MyMeter.CreateObservableGauge(meterName, () => _meters[meterName]);
							}
							else
							{
								_meters[meterName] = val;
							}
						}
					}

					// The index only advances for GPUs that have a utilization element, so GPUs
					// without one do not consume a number.
					++index;
				}
			}

			if (string.IsNullOrEmpty(_systemInfo))
			{
				var driverVersion = xDoc.Root.Element("driver_version")?.Value;
				var cudaVersion = xDoc.Root.Element("cuda_version")?.Value;
				var attachedGpus = xDoc.Root.Element("attached_gpus")?.Value;
				_systemInfo = $"NVIDIA driver version: {driverVersion}, CUDA version: {cudaVersion}, GPU count: {attachedGpus}";
				_logger.LogInformation(_systemInfo);
			}
		}
	}
}
