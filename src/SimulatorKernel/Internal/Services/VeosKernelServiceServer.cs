/*
 * Serves the simulator kernel's gRPC interface, turning each incoming call into a backplane or
 * application-manager operation and returning a Fault describing the outcome instead of throwing,
 * except for malformed requests. A client first calls Connect, which registers it in the shared
 * clients map and holds the server-streaming call open; later calls look the client up there and
 * answer NotConnected if it is absent. Callbacks to connected clients go out through
 * SendCallbacks, which the ping thread also receives as its callback, and any client whose stream
 * write fails is disconnected. Commands that change the simulation run through
 * AccessRestrictedAction, which raises the client's access level for the command and restores it
 * afterwards.
 */
using torneTec.Veos.Components.ApplicationCoreServices.Environment;
using torneTec.Veos.Components.BackplaneManager;
using torneTec.Veos.Components.BackplaneManager.Exceptions;
using torneTec.Veos.Components.SimulatorKernel.Exceptions;
using torneTec.Veos.Components.SimulatorKernel.Internal.Config;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Contracts;
using torneTec.Veos.Libraries.SimulationCore.DataContracts;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Libraries.VeosCore.Logging;
using Google.Protobuf;
using Grpc.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace torneTec.Veos.Components.SimulatorKernel.Internal.Services
{
    internal class VeosKernelServiceServer : VeosKernelService.VeosKernelServiceBase, IDisposable
    {
        /// <summary>
        /// Shared fault instances reused by every response that reports success or a missing
        /// connection.
        /// </summary>
        private static class Faults
        {
            public static readonly Fault Ok = new()
            {
                Type = FaultType.Ok,
                Message = string.Empty
            };

            public static readonly Fault NotConnected = new()
            {
                Type = FaultType.NotConnected,
                Message = "Client is not connected"
            };
        }

        /// <summary>
        /// Per-connection state: the open Connect response stream, the task that keeps the Connect
        /// call running, and a flag that stops further writes once the client is disconnected.
        /// </summary>
        private sealed class ClientData
        {
            private readonly string stringRep;
            private readonly IServerStreamWriter<ConnectStreamResponse> callbackStream;
            /// <summary>
            /// Completing this task ends the Connect call, because Connect returns ConnectTask as
            /// its own result; the result value is never read.
            /// </summary>
            private readonly TaskCompletionSource<int> taskCompletionSource = new();
            private bool disconnected;

            public ClientData(Client client, string address, IServerStreamWriter<ConnectStreamResponse> callbackStream, bool receivePeriodicSimulationTime)
            {
                Client = client;
                stringRep = client.ToLogString(address);
                ConnectedClient = ConvertToConnectedClient(client, address);
                this.callbackStream = callbackStream;
                ReceivePeriodicSimulationTime = receivePeriodicSimulationTime;
            }

            public Client Client { get; }

            public AppManClient ConnectedClient { get; }

            public bool ReceivePeriodicSimulationTime { get; }

            public Task ConnectTask => taskCompletionSource.Task;

            /// <summary>
            /// Returns true only for the first call, since TrySetResult fails once the task is
            /// complete; InternalDisconnectClient relies on this to unregister and remove a client
            /// exactly once.
            /// </summary>
            public bool SetDisconnected()
            {
                // Locking on the stream object, the same one Connect locks while writing its first
                // response, guarantees that no write is in progress or started after this returns.
                lock (callbackStream)
                {
                    disconnected = true;
                    return taskCompletionSource.TrySetResult(42);
                }
            }

            /// <summary>
            /// Does nothing once the client is disconnected; otherwise blocks until the write
            /// finishes, so a broken connection surfaces here as an exception that SendCallbacks
            /// catches.
            /// </summary>
            public void SendCallback(ConnectStreamResponse callback)
            {
                lock (callbackStream)
                {
                    if (disconnected)
                    {
                        return;
                    }

                    callbackStream.WriteAsync(callback).Wait();
                }
            }

            public override string ToString()
            {
                return stringRep;
            }

            /// <summary>
            /// Builds the record passed to the application manager; the IP comes from the gRPC peer
            /// string and falls back to a placeholder when it cannot be parsed.
            /// </summary>
            private static AppManClient ConvertToConnectedClient(Client client, string address)
            {
                return new AppManClient
                {
                    ClientId = client.ClientId,
                    HostName = client.HostName,
                    ProcessId = client.ProcessId,
                    ProcessName = client.ProcessName,
                    UserName = client.UserName,
                    IpAddress = TryGetIpAddress(address, out var ipAddress) ? ipAddress.ToString() : "<Unknown IP>"
                };
            }
        }

        /// <summary>
        /// Directory where uploaded osa files are written temporarily during Initialize.
        /// </summary>
        private readonly ITemporaryDirectoryAccess temporaryDirectoryAccess = ApplicationEnvironment.TemporaryDirectory;

        /// <summary>
        /// Keyed by the protobuf Client message, whose generated equality compares field values, so
        /// a reconnect with identical client fields maps to the same entry; always accessed under
        /// lock on itself.
        /// </summary>
        private readonly Dictionary<Client, ClientData> clients = new();
        /// <summary>
        /// Serializes every access-level change together with the start of its command across all
        /// clients, so one client's temporary raise cannot interleave with another's.
        /// </summary>
        private readonly object lockAccessRestrictedCommand = new();

        private readonly Server server;
        private readonly IBackplane backplane;
        private readonly RequestShutdownDelegate shutdownRequested;
        private readonly ApplicationManagerServiceClient applicationManager;
        private readonly VeosKernelInfo veosKernelInfo;
        private readonly PingThread pingThread;

        public VeosKernelServiceServer(ApplicationManagerServiceClient applicationManager, IBackplane backplane, SimulatorConfigFile configFile, 
            string hostName, RequestShutdownDelegate shutdownRequested)
        {
            this.applicationManager = applicationManager;
            this.backplane = backplane;
            this.shutdownRequested = shutdownRequested;

            veosKernelInfo = new VeosKernelInfo
            {
                RootDirectoryPath = configFile.RootDirectoryPath,
                Version = configFile.Version,
                HostName = hostName
            };

            // Remote access opens the port on all interfaces; otherwise only local processes can
            // reach it. The port is created with insecure credentials in both cases.
            var serverBindAddress = configFile.RemoteAccessEnabled ? IPAddress.Any : IPAddress.Loopback;
            server = new Server()
            {
                Services = { VeosKernelService.BindService(this) },
                Ports = { new ServerPort(serverBindAddress.ToString(), configFile.VeosKernelServicePort, ServerCredentials.Insecure) }
            };

            // SendCallbacks is handed to the ping thread, so it must tolerate being called from
            // that thread while RPC calls run concurrently.
            pingThread = new PingThread(SendCallbacks);
        }

        /// <summary>
        /// The ping thread is stopped first so no callbacks are sent during teardown; then every
        /// Connect call is completed so the streaming calls can end before the server shuts down.
        /// </summary>
        public void Dispose()
        {
            pingThread.Dispose();

            lock(clients)
            {
                foreach(var clientData in clients)
                {
                    clientData.Value.SetDisconnected();
                }
                clients.Clear();
            }

            // Shutdown is given one second; on timeout the error is only logged and Dispose
            // returns anyway.
            if (!server.ShutdownAsync().Wait(1000))
            {
                LogFile.Default.Error("Could not shutdown VEOS gRPC server within 1 second.");
            }
        }

        /// <summary>
        /// The server does not listen until this is called, although the constructor already binds
        /// the service and port.
        /// </summary>
        public void Startup()
        {
            server.Start();
        }

        /// <summary>
        /// Needs no prior Connect and always reports success once the client passes validation.
        /// </summary>
        public override Task<GetInfoResponse> GetInfo(GetInfoRequest request, ServerCallContext context)
        {
            var address = context.Peer;
            var client = request.Client;
            CheckClient(client);
            LogCommand(client, address);

            LogCommandCompleted(client, address, Faults.Ok);
            return Task.FromResult(new GetInfoResponse { Fault = Faults.Ok, VeosKernelInfo = veosKernelInfo });
        }

        /// <summary>
        /// The first message on the stream is the ConnectResponse; the call then stays open until
        /// the client is disconnected, carrying callbacks written by SendCallbacks.
        /// </summary>
        public override Task Connect(ConnectRequest request, IServerStreamWriter<ConnectStreamResponse> responseStream, ServerCallContext context)
        {
            var address = context.Peer;
            var client = request.Client;
            CheckClient(client);
            LogCommand(client, address);

            ISettingsSnapshot? settingsSnapshot = null;

            ClientData? clientData = null;
            // Adding the client replaces any earlier entry for the same client and completes that
            // earlier Connect call.
            var fault = Try(() =>
            {
                clientData = new ClientData(client, address, responseStream, request.ReceivePeriodicSimulationTime);
                AddClient(clientData);

                applicationManager?.RegisterClient(clientData.ConnectedClient);

                settingsSnapshot = backplane.GetSettingsSnapshot();
            }, "during connecting to VEOS simulator");

            // On success the returned task completes only when SetDisconnected runs; on failure
            // the call ends right after the response, and the half-registered client is removed.
            var wait = fault.Type == FaultType.Ok ? clientData!.ConnectTask : Task.CompletedTask;
            if (fault.Type != FaultType.Ok && clientData != null)
            {
                RemoveClient(clientData);
            }

            // Locks the same object ClientData locks, so this write never overlaps a callback
            // write on the same stream.
            lock (responseStream)
            {
                responseStream.WriteAsync(new ConnectStreamResponse
                {
                    ConnectResponse = new ConnectResponse
                    {
                        VeosKernelInfo = veosKernelInfo,
                        ExecutableApplication = settingsSnapshot?.ExecutableApplication,
                        Fault = fault,
                        SimulationSettings = settingsSnapshot?.SimulationSettings,
                        State = settingsSnapshot?.SimulatorState ?? SimulatorStateType.Noinit,
                        Files = { settingsSnapshot?.LogFiles ?? new List<File>() }
                    }
                }).Wait();
            }


            LogCommandCompleted(client, address, fault);
            return wait;
        }

        /// <summary>
        /// Fails with NotConnected when the client has no entry; otherwise unregisters it and
        /// completes its Connect call.
        /// </summary>
        public override Task<DisconnectResponse> Disconnect(DisconnectRequest request, ServerCallContext context)
        {
            var address = context.Peer;
            var client = request.Client;
            CheckClient(client);
            LogCommand(client, address);

            var fault = !TryGetClientData(client, out var clientData) ? Faults.NotConnected : Try(() =>
            {
                InternalDisconnectClient(clientData!);
            }, "during disconnecting from VEOS simulator");

            LogCommandCompleted(client, address, fault);
            return Task.FromResult(new DisconnectResponse { Fault = fault });
        }

        /// <summary>
        /// Does not require a prior Connect; the requester is identified by its log string,
        /// together with the force flag.
        /// </summary>
        public override Task<ShutdownResponse> Shutdown(ShutdownRequest request, ServerCallContext context)
        {
            var address = context.Peer;
            var client = request.Client;
            CheckClient(client);
            LogCommand(client, address, request.Force.ToString());

            var fault = Try(() =>
            {
                shutdownRequested(client.ToLogString(address), request.Force, string.Empty);
            }, "during requesting simulator shutdown");

            LogCommandCompleted(client, address, fault, request.Force.ToString());
            return Task.FromResult(new ShutdownResponse { Fault = fault });
        }

        /// <summary>
        /// Reads and discards messages until the client completes its stream, then answers once
        /// with an empty response.
        /// </summary>
        public override async Task<PingResponse> Ping(IAsyncStreamReader<PingRequest> requestStream, ServerCallContext context)
        {
            while (await requestStream.MoveNext()) { /* nothing to do here, since this method is only used for receiving and acknowledging the empty ping messages sent by client*/ }

            return new PingResponse();
        }

        /// <summary>
        /// Sets the access level directly, without the lock used by AccessRestrictedAction; when no
        /// application manager exists the call does nothing and still reports success.
        /// </summary>
        public override Task<SetAccessLevelResponse> SetAccessLevel(SetAccessLevelRequest request, ServerCallContext context)
        {
            var address = context.Peer;
            var client = request.Client;
            CheckClient(client);
            LogCommand(client, address, request.AccessLevel.ToString());

            var fault = !TryGetClientData(client, out var clientData) ? Faults.NotConnected : Try(() =>
            {
                applicationManager?.SetAccessLevel(clientData!.ConnectedClient, request.AccessLevel);
            }, $"during setting access level to {request.AccessLevel}");

            LogCommandCompleted(client, address, fault, request.AccessLevel.ToString());
            return Task.FromResult(new SetAccessLevelResponse { Fault = fault });
        }

        /// <summary>
        /// A missing setting is rejected as an RPC error before the client is validated; a missing
        /// connection is reported as a NotConnected fault instead.
        /// </summary>
        public override Task<SetSimulationSettingResponse> SetSimulationSetting(SetSimulationSettingRequest request, ServerCallContext context)
        {
            if (request.SimulationSetting == null)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "SimulationSetting must not be null."));
            }

            var address = context.Peer;
            var client = request.Client;
            CheckClient(client);
            var logString = request.SimulationSetting.ToLogString();
            LogCommand(client, address, logString);

            var fault = Faults.NotConnected;
            if (TryGetClientData(client, out var clientData))
            {
                (fault, _) = AccessRestrictedAction(clientData!,
                  () => backplane.Configuration.SetSimulationSetting(request.SimulationSetting),
                  AccessLevelType.Admin);
            }

            LogCommandCompleted(client, address, fault, logString);
            return Task.FromResult(new SetSimulationSettingResponse { Fault = fault });
        }


        /// <summary>
        /// Same pattern as SetSimulationSetting, applied to an application process setting and also
        /// requiring Admin.
        /// </summary>
        public override Task<SetApplicationProcessSettingResponse> SetApplicationProcessSetting(SetApplicationProcessSettingRequest request, ServerCallContext context)
        {
            if (request.ApplicationProcessSetting == null)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "ApplicationProcessSetting must not be null."));
            }

            var address = context.Peer;
            var client = request.Client;
            CheckClient(client);
            var logString = request.ApplicationProcessSetting.ToLogString();
            LogCommand(client, address, logString);

            var fault = Faults.NotConnected;
            if (TryGetClientData(client, out var clientData))
            {
                (fault, _) = AccessRestrictedAction(clientData!,
                    () => backplane.SetApplicationProcessSetting(request.ApplicationProcessSetting),
                    AccessLevelType.Admin);
            }

            LogCommandCompleted(client, address, fault, logString);
            return Task.FromResult(new SetApplicationProcessSettingResponse { Fault = fault });
        }

        /// <summary>
        /// Client stream: the first message must carry metadata, every later one a chunk of the osa
        /// file. The stream is read synchronously, blocking the calling thread.
        /// </summary>
        public override Task<InitializeResponse> Initialize(IAsyncStreamReader<InitializeRequest> requestStream, ServerCallContext context)
        {
            if (!requestStream.MoveNext().Result)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "Request stream has no data."));
            }

            var metaData = requestStream.Current;
            if (metaData.Metadata == null)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "First element must be MetaData."));
            }

            var osaFilePath = metaData.Metadata.OsaFilePath;
            if (string.IsNullOrWhiteSpace(osaFilePath))
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "OsaFilePath must not be null or white space."));
            }

            var address = context.Peer;
            var client = metaData.Metadata.Client;
            CheckClient(client);
            LogCommand(client, address, osaFilePath);

            if (!TryGetClientData(client, out var clientData))
            {
                LogCommandCompleted(client, address, Faults.NotConnected);
                return Task.FromResult(new InitializeResponse { Fault = Faults.NotConnected });
            }

            // Only the file name of the client's path is kept and prefixed with a fresh GUID, so
            // uploads never collide; for example "models/a.osa" becomes "<32 hex digits>_a.osa"
            // inside the temporary directory.
            var osaFileName = Path.GetFileName(osaFilePath);
            var filePath = Path.Combine(temporaryDirectoryAccess.FullPath, Guid.NewGuid().ToString("N") + "_" + osaFileName);

            ExecutableApplication? executableApplication = null;

            // Upload errors, including a null chunk, become a fault here and the backplane is
            // never called.
            Fault fault = Try(() => { StreamOsaFile(requestStream, filePath); }, "during streaming osa file " + filePath);

            if (fault.Type == FaultType.Ok)
            {
                // The backplane receives both the client's original path and the local copy;
                // initialization requires Owner level.
                var file = new UploadedFile(osaFilePath, filePath);
                (fault, executableApplication) = AccessRestrictedAction(clientData!, () => backplane.Initialize(file), AccessLevelType.Owner);
            }

            // The temporary copy is removed whether initialization succeeded or not; a failed
            // delete is only logged and does not change the returned fault.
            Try(() =>
            {
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }
            }, "during deleting osa file " + filePath);

            LogCommandCompleted(client, address, fault, osaFilePath);
            return Task.FromResult(new InitializeResponse
            {
                Fault = fault,
                ExecutableApplication = executableApplication
            });
        }

        /// <summary>
        /// Requires Admin level; the reported time stays zero when the client is not connected.
        /// </summary>
        public override Task<StepResponse> Step(StepRequest request, ServerCallContext context)
        {
            var address = context.Peer;
            var client = request.Client;
            CheckClient(client);
            LogCommand(client, address);

            var fault = Faults.NotConnected;

            var simulationTime = SimulationTime.Zero;
            if (TryGetClientData(client, out var clientData))
            {
                (fault, simulationTime) = AccessRestrictedAction(clientData!, () => backplane.Step(), AccessLevelType.Admin);
            }

            LogCommandCompleted(client, address, fault);
            return Task.FromResult(new StepResponse { Fault = fault, SimulationTimeInNanoseconds = simulationTime.TotalNanoSeconds });
        }

        /// <summary>
        /// Runs the action and maps any exception to a Fault after logging it with the caption, so
        /// callers always get Ok or a typed fault rather than an exception.
        /// </summary>
        private static Fault Try(Action action, string caption)
        {
            var fault = Faults.Ok;
            try
            {
                action();
            }
            catch (Exception exception)
            {
                exception.Log(caption);
                fault = Convert(exception);
            }

            return fault;
        }

        /// <summary>
        /// Appends chunks until an empty chunk or the end of the stream. A null chunk throws an
        /// RpcException, but inside Try it is converted into an InternalError fault.
        /// </summary>
        private static void StreamOsaFile(IAsyncStreamReader<InitializeRequest> requestStream, string filePath)
        {
            using var fileStream = System.IO.File.Create(filePath);
            while (requestStream.MoveNext().Result)
            {
                var request = requestStream.Current;
                if (request.Bytes == null)
                {
                    throw new RpcException(new Status(StatusCode.InvalidArgument, "Bytes must not be null."));
                }

                if (request.Bytes.IsEmpty)
                {
                    break; //client must send empty bytes at the end
                }

                request.Bytes.WriteTo(fileStream);
            }
        }

        /// <summary>
        /// Walks a snapshot of connected clients so the map lock is not held during blocking
        /// writes; failed clients are collected and disconnected only after the loop.
        /// </summary>
        public void SendCallbacks(ConnectStreamResponse callback)
        {
            List<ClientData>? deadClients = null;

            foreach (var clientData in GetAllConnectedClients())
            {
                // Periodic simulation-time callbacks go only to clients that asked for them at
                // connect time; every other kind goes to all clients.
                if (callback.ResponseCase == ConnectStreamResponse.ResponseOneofCase.SimulationTimeInNanoseconds && !clientData.ReceivePeriodicSimulationTime)
                {
                    continue;
                }

                try
                {
                    clientData.SendCallback(callback);
                }
                catch (Exception exception)
                {
                    // This exception is thrown if the connection breaks
                    if (exception is not InvalidOperationException || !exception.Message.Equals("Already finished."))
                    {
                        LogFile.Default.Error($"The following exception occurred while sending a callback to {clientData}: {exception}");
                    }
                    deadClients ??= new List<ClientData>();
                    deadClients.Add(clientData);
                }
            }

            if (deadClients != null)
            {
                foreach (var clientData in deadClients)
                {
                    LogFile.Default.Trace($"Connection lost to {clientData}");
                    InternalDisconnectClient(clientData);
                }
            }
        }

        /// <summary>
        /// Missing client or blank client id is rejected as an InvalidArgument RPC error rather
        /// than a fault, ending the call.
        /// </summary>
        private static void CheckClient(Client? client)
        {
            if (client == null)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "Client must not be null."));
            }

            if (string.IsNullOrWhiteSpace(client.ClientId))
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "Client id must not be null or white space."));
            }
        }

        /// <summary>
        /// Known simulator exception types map to specific fault types; anything else, such as an
        /// RpcException, becomes InternalError. The exception message is always copied.
        /// </summary>
        private static Fault Convert(Exception? exception)
        {
            if (exception == null)
            {
                return new Fault { Type = FaultType.Ok };
            }

            var fault = new Fault
            {
                Message = exception.Message
            };

            fault.Type = exception switch
            {
                AccessRestrictionException => FaultType.AccessRestrictionViolation,
                InvalidSimulationSettingException => FaultType.InvalidInput,
                InvalidSimulatorStateException => FaultType.InvalidSimulatorState,
                InvalidApplicationProcessSettingException => FaultType.InvalidApplicationSetting,
                PendingCommandException => FaultType.PendingSimulatorNotification,
                SimulationTerminatedException => FaultType.SimulationTerminated,
                NotConnectedException => FaultType.NotConnected,
                _ => FaultType.InternalError
            };

            return fault;
        }

        private static bool TryGetIpAddress(string address, out IPAddress ipAddress)
        {
            ipAddress = null!;
            var firstColonPosition = address.IndexOf(':');
            var lastColonPosition = address.LastIndexOf(':');
            if (firstColonPosition < 0 || lastColonPosition < 0 || lastColonPosition <= firstColonPosition)
            {
                return false;
            }

            var ipString = address.Substring(firstColonPosition + 1, lastColonPosition - firstColonPosition - 1);
            return IPAddress.TryParse(ipString, out ipAddress);
        }

        /// <summary>
        /// The method name is filled in by the compiler, so Shutdown called with "True" logs
        /// "Shutdown(True)".
        /// </summary>
        private static void LogCommand(Client? client, string address, string arguments = "", [CallerMemberName] string method = "")
        {
            LogFile.Default.Trace(client.ToLogString(address), $"{method}({arguments})");
        }

        /// <summary>
        /// Appends "succeeded" or "failed: " with the fault message to the same
        /// method-and-arguments text LogCommand writes.
        /// </summary>
        private static void LogCommandCompleted(Client client, string address, Fault fault, string arguments = "", [CallerMemberName] string method = "")
        {
            var status = fault.Type == FaultType.Ok ? "succeeded" : $"failed: {fault.Message}";
            LogFile.Default.Trace(client.ToLogString(address), $"{method}({arguments}) {status}");
        }

        /// <summary>
        /// Safe to call repeatedly, from Disconnect and from SendCallbacks, because only the first
        /// SetDisconnected returns true; later calls return without touching the application
        /// manager or the map.
        /// </summary>
        private void InternalDisconnectClient(ClientData clientData)
        {
            if (!clientData.SetDisconnected())
            {
                return;
            }

            applicationManager?.UnregisterClient(clientData.ConnectedClient);
            RemoveClient(clientData);
        }

        /// <summary>
        /// A previous entry for the same client is marked disconnected, ending its Connect call,
        /// and is then overwritten.
        /// </summary>
        private void AddClient(ClientData clientData)
        {
            lock (clients)
            {
                if (clients.TryGetValue(clientData.Client, out var previous))
                {
                    previous.SetDisconnected();
                }

                clients[clientData.Client] = clientData;
            }
        }

        private void RemoveClient(ClientData clientData)
        {
            lock (clients)
            {
                clients.Remove(clientData.Client);
            }
        }

        private bool TryGetClientData(Client client, out ClientData? clientData)
        {
            lock (clients)
            {
                return clients.TryGetValue(client, out clientData);
            }
        }

        /// <summary>
        /// Returns a copy so callers can iterate and block while other threads add or remove
        /// clients.
        /// </summary>
        private IEnumerable<ClientData> GetAllConnectedClients()
        {
            lock (clients)
            {
                return clients.Values.ToList();
            }
        }

        /// <summary>
        /// This method first ensures that the required access level is set. Then the specified actions executed for the client.
        /// After actions execution this method resets the access level if it was lowered for execution.
        /// The returned Fault contains the actual message in case of an exception and is set to Ok otherwise. 
        /// </summary>
        private (Fault, T?) AccessRestrictedAction<T>(ClientData client, Func<Task<T>> action, AccessLevelType requiredAccessLevel)
        {
            // The task is started under the lock but awaited outside it, so a long-running command
            // does not block other clients' access-level changes.
            Task<T> task;

            lock (lockAccessRestrictedCommand)
            {

                AccessLevelType originalAccessLevel;
                try
                {
                    // Returns the level in force before the call; without an application manager
                    // it is treated as already equal to the required level, so nothing is reset
                    // later.
                    originalAccessLevel = applicationManager?.EnsureAccessLevel(client.ConnectedClient, requiredAccessLevel) ?? requiredAccessLevel;
                }
                catch (Exception exception)
                {
                    exception.Log($"during setting access level to {requiredAccessLevel}");
                    // If raising the level fails, the action never runs and no reset is attempted.
                    return (Convert(exception), default!);
                }

                try
                {
                    task = action();
                }
                catch (Exception exception)
                {
                    exception.Log("during access restricted work");
                    return (Convert(exception), default!);
                }
                finally
                {
                    // The reset also runs when the action throws; it happens only when the
                    // required level compares greater than the original, and reset errors are
                    // logged but never change the returned fault.
                    if (requiredAccessLevel > originalAccessLevel)
                    {
                        try
                        {
                            applicationManager?.SetAccessLevel(client.ConnectedClient, originalAccessLevel);
                        }
                        catch (Exception exception)
                        {
                            exception.Log($"during resetting access level to {originalAccessLevel}");
                        }
                    }
                }
            }

            try
            {
                // Waiting wraps the action's exception in an AggregateException; its inner
                // exception is unwrapped so Convert can map the real exception type.
                task.Wait();
                return (Faults.Ok, task.Result);
            }
            catch (AggregateException aggregationException)
            {
                return (Convert(aggregationException.InnerException ?? new InvalidOperationException("Could not find inner exception.")), default!);
            }
        }
    }
}
