/*
 * Finds the serial ports that answer a one-byte status request, and the baud rate at which each
 * one answers. Each port is probed in parallel; within a port, the baud rates are tried in order,
 * each waiting an equal share of a 10-second limit. A reply totalling exactly five bytes records
 * that port and rate in a shared concurrent dictionary. The first scan's result is cached under a
 * lock, so later calls reuse it without probing again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.Spark115FiscalRegister.Services
{
	public class SerialPortChecker
	{
		private const byte StatusCommand = 5;
		private const int TimeoutMs = 10000;
		private const int CorrectResponseLength = 5;

		private static readonly ILog Log = PluginContext.Log;

		private readonly object tcsResultLock = new object();
		private readonly int[] baudRates = { 4800, 9600, 19200, 38400, 57600, 76800, 115200 };

		private TaskCompletionSource<ConcurrentDictionary<string, int>> tcsResult;

		/// <summary>
		/// Passing null keeps the default list of seven rates.
		/// </summary>
		public SerialPortChecker(int[] baudRates = null)
		{
			if (baudRates == null)
				return;

			this.baudRates = baudRates;
		}

		private async Task CheckSerialPortAsync(ConcurrentDictionary<string, int> comSettings, string port,
			CancellationToken cancellationToken)
		{
			// The rates run one after another because each attempt opens and closes the same port.
			// Once the token is cancelled, the remaining rates are skipped.
			foreach (var baudRate in baudRates)
			{
				if (cancellationToken.IsCancellationRequested)
					return;

				await CheckSerialPortBaudRateAsync(comSettings, port, baudRate, cancellationToken);
			}
		}

		private async Task CheckSerialPortBaudRateAsync(ConcurrentDictionary<string, int> comSettings, string port,
			int baudRate, CancellationToken cancellationToken)
		{
			// Uses RTS handshake, even parity and one stop bit; the data bits keep the SerialPort
			// default.
			var serialPort = new SerialPort(port, baudRate)
			{
				Handshake = Handshake.RequestToSend,
				Parity = Parity.Even,
				StopBits = StopBits.One
			};

			var portCheckTcs = new TaskCompletionSource<int>();
			var totalBytesReceived = 0;
			// Each baud rate waits for its share of the overall timeout, or less if the overall token
			// is cancelled, so a silent device cannot keep the later baud rates from their turn.
			using (var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
			using (attemptCts.Token.Register(() => portCheckTcs.TrySetCanceled()))
			{
				void ComDataReceivedHandler(object sender, SerialDataReceivedEventArgs args)
				{
					if (!(sender is SerialPort senderPort))
						return;

					var bytesReceived = senderPort.BytesToRead;
					var buffer = new byte[bytesReceived];
					senderPort.Read(buffer, 0, bytesReceived);

					// A reply may arrive over several events, so the chunks are counted together
					// until the reply is complete.
					var total = Interlocked.Add(ref totalBytesReceived, bytesReceived);
					if (total >= CorrectResponseLength)
						portCheckTcs.TrySetResult(total);
				}

				void ComErrorReceivedHandler(object sender, SerialErrorReceivedEventArgs args)
				{
					// Any line error resolves the attempt with 0, rejecting this rate without
					// waiting for the timer.
					portCheckTcs.TrySetResult(0);
				}

				serialPort.DataReceived += ComDataReceivedHandler;
				serialPort.ErrorReceived += ComErrorReceivedHandler;

				try
				{
					if (!serialPort.IsOpen)
					{
						serialPort.Open();
					}
					var statusRequest = new byte[] { StatusCommand };
					serialPort.Write(statusRequest, 0, statusRequest.Length);

					// The timer starts only after the request is written. With the seven default
					// rates, each attempt gets 10000 / 7 = 1428 ms.
					attemptCts.CancelAfter(TimeoutMs / baudRates.Length);
					var bytesReceived = await portCheckTcs.Task;
					// Only exactly five bytes counts as a match; a larger total delivered in one
					// event is rejected. TryAdd keeps the first rate that matched for the port.
					if (bytesReceived == CorrectResponseLength)
					{
						comSettings.TryAdd(serialPort.PortName, serialPort.BaudRate);
					}
				}
				catch (TaskCanceledException)
				{
					Log.Warn("Check serial port baud rate task was canceled. " +
										$"SerialPort: {serialPort.PortName}, BaudRate: {serialPort.BaudRate}");
				}
				catch (Exception exception)
				{
					Log.Error("Check serial port baud rate finished with error. " +
										$"SerialPort: {serialPort.PortName}, BaudRate: {serialPort.BaudRate}", exception);
				}
				finally
				{
					// The handlers are detached before Close, so a late event cannot complete a
					// completion source that is no longer awaited.
					serialPort.DataReceived -= ComDataReceivedHandler;
					serialPort.ErrorReceived -= ComErrorReceivedHandler;
					serialPort.Close();
				}
			}
		}

		private async Task<ConcurrentDictionary<string, int>> GetComSettingsDictionaryAsync(CancellationToken cancellationToken)
		{
			// Each scan task writes into the same concurrent dictionary, keyed by port name.
			var portsNames = SerialPort.GetPortNames();

			var tasks = new List<Task>();

			var comSettings = new ConcurrentDictionary<string, int>();
			foreach (var portName in portsNames)
			{
				var task = CheckSerialPortAsync(comSettings, portName, cancellationToken);
				tasks.Add(task);
			}

			await Task.WhenAll(tasks);
			return comSettings;
		}

		public Dictionary<string, string> GetComSettingsDictionary()
		{
			using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(TimeoutMs)))
			{
				lock (tcsResultLock)
				{
					// Only the first caller starts a scan; concurrent and later callers block on
					// the same cached task.
					if (tcsResult == null)
					{
						tcsResult = new TaskCompletionSource<ConcurrentDictionary<string, int>>();
						GetComSettingsDictionaryAsync(cts.Token).ContinueWith(task =>
						{
							switch (task.Status)
							{
								case TaskStatus.Canceled:
									return tcsResult.TrySetCanceled();
								case TaskStatus.Faulted:
									return tcsResult.TrySetException(task.Exception);
								default:
									return tcsResult.TrySetResult(task.Result);
							}
						}, TaskContinuationOptions.None);
					}
				}

				// Blocks the calling thread until the scan finishes. A faulted or cancelled scan
				// rethrows here, and because the result is cached, it does so on every later call
				// too.
				var comSettings = tcsResult.Task.ConfigureAwait(false).GetAwaiter().GetResult();
				return comSettings.ToDictionary(a => a.Key, a => a.Value.ToString());
			}
		}
	}
}
