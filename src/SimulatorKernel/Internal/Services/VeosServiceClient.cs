/*
 * Announces the running simulator to a VEOS service on the loopback address over gRPC and answers
 * that service's shutdown requests. Startup launches a background session loop that polls the
 * service's TCP port until it accepts, opens a bidirectional stream, sends the simulator's
 * configuration, then handles incoming messages until the stream ends or fails, and reconnects.
 * Shutdown requests go to the delegate supplied at construction, and its outcome is sent back as a
 * fault kind. Dispose stops the loop through a flag and a cancellation token, then waits briefly
 * for the task and the channel.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using torneTec.Veos.Components.SimulatorKernel.Internal.Config;
using torneTec.Veos.Contracts.VeosConnectionService;
using static torneTec.Veos.Contracts.VeosConnectionService.VeosConnectionService;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.VeosCore.Logging;
using Grpc.Core;

namespace torneTec.Veos.Components.SimulatorKernel.Internal.Services
{
	internal class VeosServiceClient : IDisposable
	{
		private const int VeosServicePort = 7215;

		private readonly SimulatorInfo simulatorInfo;
		private readonly Channel channel;
		private readonly VeosConnectionServiceClient serviceClient;

		private readonly RequestShutdownDelegate shutdownRequested;
		/// <summary>
		/// Cancels the pending MoveNext in the session so Dispose can end a stream that is waiting
		/// for messages.
		/// </summary>
		private readonly CancellationTokenSource source = new CancellationTokenSource();

		private Task task;
		/// <summary>
		/// Volatile because Dispose writes it on one thread while the session and polling loops
		/// read it on a pool thread.
		/// </summary>
		private volatile bool stopTask;

		public VeosServiceClient(SimulatorConfigFile configFile, RequestShutdownDelegate shutdownRequested)
		{
			this.shutdownRequested = shutdownRequested;
			channel = new Channel(IPAddress.Loopback.ToString(), VeosServicePort, ChannelCredentials.Insecure);
			serviceClient = new VeosConnectionServiceClient(channel);

			simulatorInfo = new SimulatorInfo
			{
				ExecutablePath = configFile.ExecutablePath,
				RemoteAccessEnabled = configFile.RemoteAccessEnabled,
				RootDirectoryPath = configFile.RootDirectoryPath,
				SimulatorServiceTcpPort = configFile.VeosKernelServicePort,
				Version = configFile.Version,
			};
		}

		public void Dispose()
		{
			stopTask = true;
			source.Cancel();

			// task is null if Startup never ran, and null == false is false, so nothing is logged
			// then; each wait is capped at one second and a timeout is only logged.
			if (task?.Wait(1000) == false)
			{
				LogFile.Default.Error("Could not shutdown connection to VEOS simulation service within 1 second.");
			}

			if (channel.ShutdownAsync().Wait(1000) == false)
			{
				LogFile.Default.Error("Could not shutdown connection to VEOS simulation service within 1 second.");
			}
		}

		/// <summary>
		/// Runs the session on the thread pool; Dispose waits on whichever task this last stored.
		/// </summary>
		public void Startup() => task = Task.Run(VeosServiceSession);

		private async Task VeosServiceSession()
		{
			LogFile.Default.Trace("Waiting for VEOS Service...");

			while (stopTask == false)
			{
				// Returns false only after Dispose set stopTask, which ends the session.
				if (WaitForVeosService(IPAddress.Loopback, VeosServicePort) == false)
				{
					break;
				}

				LogFile.Default.Trace("VEOS Service connected.");

				// Each pass opens a new call, disposed at the end of the pass before the next
				// connect attempt.
				using var streamingCall = serviceClient.SimulatorSession();
				try
				{
					// The first message on every new stream identifies this simulator with the
					// values taken from the config file.
					await streamingCall.RequestStream.WriteAsync(new SimulatorToService
					{
						SimulatorStarted = new SimulatorStarted
						{
							SimulatorInfo = simulatorInfo,
						},
					});

					// Passing the token lets Dispose abort this wait; the loop ends normally when
					// the service closes its side.
					while (await streamingCall.ResponseStream.MoveNext(source.Token))
					{
						var message = streamingCall.ResponseStream.Current;
						switch (message.MessageCase)
						{
							case ServiceToSimulator.MessageOneofCase.ShutdownRequest:
								var shutdownRequest = message.ShutdownRequest;
								// Starts as no fault and is changed by the catches below, so the
								// reply is written whether the delegate returns or throws.
								var response = new Fault { Type = Fault.Types.Kind.None };
								try
								{
									// IgnoreAccessRestriction is passed as the delegate's force
									// argument.
									shutdownRequested(
										shutdownRequest.Requester,
										shutdownRequest.IgnoreAccessRestriction,
										shutdownRequest.NewVersion);
								}
								catch (AccessRestrictionException ex)
								{
									response.Type = Fault.Types.Kind.AccessRestriction;
									response.Message = ex.Message;
								}
								catch (Exception ex)
								{
									LogHelper.Log(ex, "during requesting shutdown");
									response.Type = Fault.Types.Kind.Unknown;
									response.Message = ex.Message;
								}

								await streamingCall.RequestStream.WriteAsync(new SimulatorToService
								{
									ShutdownResponse = new ShutdownResponse
									{
										Fault = response,
									},
								});
								break;

							default: break;
						}
					}
				}
				catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled && source.IsCancellationRequested)
				{
				}
				catch (Exception ex)
				{
					// Cancellation caused by Dispose is swallowed by the filtered catch above; any
					// other failure is logged and, like a normal end of stream, leads to a
					// reconnect unless stopTask is set.
					LogFile.Default.Error($"The following exception occurred while waiting for message from VEOS Service: {ex}");
				}

				LogFile.Default.Trace("Connection lost to VEOS Service.");
			}
		}

		private bool WaitForVeosService(IPAddress ipAddress, int tcpPort)
		{
			// Zero means probe now; after a failed probe it is set to 50 and decremented once per
			// 100 ms sleep, so 50 sleeps, about 5 seconds, pass between probes while stopTask is
			// still checked every 100 ms.
			var retryDelay = 0;
			while (stopTask == false)
			{
				if (retryDelay == 0)
				{
					using (var tcpClient = new TcpClient(ipAddress.AddressFamily))
					{
						using (var completed = new AutoResetEvent(false))
						{
							using (var args = new SocketAsyncEventArgs { RemoteEndPoint = new IPEndPoint(ipAddress, tcpPort) })
							{
								args.Completed += (_, __) => completed.Set();

								// True means the connect is pending and Completed will fire; false
								// means it finished synchronously and Completed is not raised, so
								// waiting then would block.
								if (tcpClient.Client.ConnectAsync(args))
								{
									completed.WaitOne();
								}

								// The probe only tests that the port accepts; the socket is closed
								// at once and the gRPC channel opens its own connection.
								tcpClient.Client.Close(0);

								// For any other Socket Error ignore by design.
								if (args.SocketError == SocketError.Success)
								{
									return true;
								}

								retryDelay = 50;
							}
						}
					}
				}

				--retryDelay;
				Thread.Sleep(100);
			}

			return false;
		}
	}
}
