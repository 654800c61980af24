/*
 * Connects the simulator kernel to a separate Application Manager process over a loopback TCP
 * socket, whose port is read from shared memory, and exchanges length-prefixed protobuf messages
 * with it. Outgoing calls such as initialize, client registration, access levels and file path
 * lookups write a SimToAppMan message. Each then blocks on a BufferedChannel for its kind of reply
 * until the single receiver thread routes the matching AppManToSim reply there. Backplane and
 * forwarder events go to the peer as one-way notifications. Commands from the peer (load, start,
 * stop, settings and so on) run on pool tasks that answer with a response carrying a Fault.
 * Startup has to run before any other call, and Dispose unhooks events, closes the socket and then
 * joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using torneTec.Veos.Components.BackplaneManager;
using torneTec.Veos.Components.SimulatorKernel.Properties;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.DataContracts;
using torneTec.Veos.Libraries.SimulationCore.Interprocess;
using torneTec.Veos.Libraries.SimulationCore.Messages;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Libraries.VeosCore.Logging;

namespace torneTec.Veos.Components.SimulatorKernel.Internal.Services
{
    /// <summary>
    /// Writes from any thread are serialized through sendLock, while reading happens only on the
    /// receiver thread started in Startup.
    /// </summary>
    internal sealed class ApplicationManagerServiceClient : IDisposable
    {
        /// <summary>
        /// Used both as the receiver thread's name and in the log entry written when that thread
        /// fails.
        /// </summary>
        private const string ApplicationManagerThreadName = "Application Manager Thread";

        private readonly IBackplane backplane;
        private readonly FtpServerAccess ftpServerAccess;
        /// <summary>
        /// Invoked on the receiver thread with the client list from each ClientsChanged message, so
        /// the next message is read only after it returns.
        /// </summary>
        private readonly Action<IEnumerable<string>> clientsChanged;

        private TcpClient tcpClient;
        private NetworkStream stream;
        private Thread receiverThread;
        /// <summary>
        /// Volatile so the receiver loop sees the value that Dispose sets on another thread; once
        /// true, read failures count as an expected shutdown rather than an error.
        /// </summary>
        private volatile bool stopReceiverThread;

        /// <summary>
        /// Held for the whole write of one frame so that the size prefix and the body from two
        /// concurrent writers never interleave on the stream.
        /// </summary>
        private readonly object sendLock = new object();
        /// <summary>
        /// Guards creating, joining and clearing receiverThread between Startup and Dispose.
        /// </summary>
        private readonly object lockReceiverThread = new object();

        /// <summary>
        /// There is one channel per kind of reply, and a request waits on the channel of its own
        /// kind, so replies are paired by kind, not by any request id. Only the receiver thread
        /// sends into these channels.
        /// </summary>
        private readonly BufferedChannel<AppManResponse> applicationManagerInitResponseChannel =
            new BufferedChannel<AppManResponse>();

        private readonly BufferedChannel<AppManResponse> registerClientResponseChannel =
            new BufferedChannel<AppManResponse>();

        private readonly BufferedChannel<AppManResponse> unregisterClientResponseChannel =
            new BufferedChannel<AppManResponse>();

        private readonly BufferedChannel<AppManResponse> setAccessLevelResponseChannel =
            new BufferedChannel<AppManResponse>();

        private readonly BufferedChannel<AppManAccessResponse> ensureAccessLevelResponseChannel =
            new BufferedChannel<AppManAccessResponse>();

        private readonly BufferedChannel<AppManGetFilePathResponse> getPhysicalFilePathResponseChannel =
            new BufferedChannel<AppManGetFilePathResponse>();

        public ApplicationManagerServiceClient(IBackplane backplane, FtpServerAccess ftpServerAccess,
            Action<IEnumerable<string>> clientsChanged)
        {
            this.backplane = backplane;
            this.ftpServerAccess = ftpServerAccess;
            this.clientsChanged = clientsChanged;
        }

        public void Dispose()
        {
            // Events are unhooked first so that no handler starts a new write while the connection
            // is being torn down.
            DisconnectEvents();

            // Set before the socket is closed so that the receiver, whose blocked read fails once
            // the client is disposed, exits quietly instead of reporting an error and requesting a
            // shutdown.
            stopReceiverThread = true;

            tcpClient?.Dispose();
            tcpClient = null;

            lock (lockReceiverThread)
            {
                // Waits at most one second. The thread is a background thread, so if it is still
                // running it does not keep the process alive.
                receiverThread?.Join(TimeSpan.FromSeconds(1));
                receiverThread = null;
            }
        }

        public void Startup()
        {
            int port;

            // The port is stored as a 4-byte int at offset 0 of a shared memory block named
            // ApplicationManagerPort.
            using (var sharedMemory = SharedMemory.CreateOrOpen("ApplicationManagerPort", 4, MemoryAccess.ReadWrite))
            {
                port = sharedMemory.DeserializeUnmanagedData<int>(0);
            }

            var localAddress = new IPEndPoint(IPAddress.Loopback, port);
            tcpClient = new TcpClient();
            tcpClient.Connect(localAddress);

            // Assigned under sendLock because WriteMessage reads stream under the same lock; until
            // this assignment every write is dropped without error.
            lock (sendLock)
            {
                stream = tcpClient.GetStream();
            }

            // The receiver has to be running before the init request goes out, because nothing
            // else delivers the AppManInitializeResponse, and the wait below would time out after
            // five minutes.
            lock (lockReceiverThread)
            {
                receiverThread = new Thread(DoReceiving)
                {
                    IsBackground = true,
                    Name = ApplicationManagerThreadName
                };

                receiverThread.Start();
            }

            // Events are hooked only once the connection and the receiver exist, since every
            // handler writes to the stream.
            ConnectEvents();

            var settings = backplane.GetSettingsSnapshot();

            // Backplane times are held in nanoseconds and are converted to seconds for the peer;
            // the FTP location and the user settings travel in the same request.
            var request = new SimToAppMan
            {
                AppManInitializeRequest = new AppManInitializeRequest
                {
                    StopTime = SimulationTime.ConvertNanosecondsToSeconds(settings.SimulationSettings
                        .StopTimeInNanoseconds),
                    PauseTime = SimulationTime.ConvertNanosecondsToSeconds(settings.SimulationSettings
                        .PauseTimeInNanoseconds),
                    StepTime = SimulationTime.ConvertNanosecondsToSeconds(settings.SimulationSettings
                        .StepTimeInNanoseconds),
                    RealTimeFactor = settings.SimulationSettings.RealTimeFactor,
                    FtpDirectoryPath = ftpServerAccess.FtpDirectoryPath,
                    FtpPort = ftpServerAccess.FtpPort,
                    SerialNumber = UserSettings.Instance.SerialNumber,
                    DisableHim = UserSettings.Instance.DisableHim
                }
            };

            WriteMessage(request);

            // Blocks the caller until the reply arrives. A missing fault or a fault that is not Ok
            // becomes an exception here, so Startup throws when initialization fails.
            var response = WaitForResponse(applicationManagerInitResponseChannel);

            CheckFault(response.Fault);
        }

        /// <summary>
        /// This is a blocking round trip, as are UnregisterClient, SetAccessLevel and
        /// EnsureAccessLevel: write the request, wait up to five minutes on the channel for its
        /// kind of reply, then throw if the reply carries a fault.
        /// </summary>
        public void RegisterClient(AppManClient client)
        {
            var send = new SimToAppMan
            {
                RegisterClientRequest = new AppManRequest
                {
                    Client = client
                }
            };

            WriteMessage(send);
            var message = WaitForResponse(registerClientResponseChannel);
            CheckFault(message.Fault);
        }

        public void UnregisterClient(AppManClient client)
        {
            var send = new SimToAppMan
            {
                UnregisterClientRequest = new AppManRequest
                {
                    Client = client
                }
            };

            WriteMessage(send);
            var message = WaitForResponse(unregisterClientResponseChannel);
            CheckFault(message.Fault);
        }

        public void SetAccessLevel(AppManClient client, AccessLevelType accessLevel)
        {
            var send = new SimToAppMan
            {
                SetAccessLevelRequest = new AppManAccessRequest
                {
                    Client = client,
                    AccessLevel = accessLevel
                }
            };

            WriteMessage(send);
            var message = WaitForResponse(setAccessLevelResponseChannel);
            CheckFault(message.Fault);
        }

        /// <summary>
        /// The returned level is taken from the peer's reply, not from the argument, and it is read
        /// only after CheckFault has passed.
        /// </summary>
        public AccessLevelType EnsureAccessLevel(AppManClient client, AccessLevelType accessLevel)
        {
            var send = new SimToAppMan
            {
                EnsureAccessLevelRequest = new AppManAccessRequest
                {
                    Client = client,
                    AccessLevel = accessLevel
                }
            };

            WriteMessage(send);
            var message = WaitForResponse(ensureAccessLevelResponseChannel);
            CheckFault(message.Fault);

            return message.AccessLevel;
        }

        /// <summary>
        /// Success value returned by Try; the same instance is placed in every successful command
        /// response.
        /// </summary>
        private static readonly Fault Ok = new Fault
        {
            Message = string.Empty,
            Type = FaultType.Ok
        };

        /// <summary>
        /// A reply without a Fault is rejected with InvalidOperationException. Any type other than
        /// Ok is turned into an exception by Converter.Convert and thrown; that is a different
        /// method from the local Convert below.
        /// </summary>
        private static void CheckFault(Fault fault)
        {
            if (fault == null)
            {
                throw new InvalidOperationException("Fault is not set.");
            }

            if (fault.Type != FaultType.Ok)
            {
                throw Converter.Convert(fault);
            }
        }

        /// <summary>
        /// Each wait is limited to five minutes; when the limit passes, the caller gets a
        /// TimeoutException naming the limit instead of a reply.
        /// </summary>
        private static T WaitForResponse<T>(BufferedChannel<T> channel)
        {
            var timeout = TimeSpan.FromMinutes(5);

            if (!channel.TryReceive(timeout, out var response))
            {
                throw new TimeoutException($"Did not receive a response from Application Manager within {timeout}.");
            }

            return response;
        }

        /// <summary>
        /// Backplane calls are awaited with Wait() or Result, which wrap failures in
        /// AggregateException, so only the first inner exception's message is kept. For example, an
        /// InvalidOperationException with message X thrown by Stop ends up as a Fault with Message
        /// X and Type Exception.
        /// </summary>
        private static Fault Convert(Exception e)
        {
            switch (e)
            {
                case AggregateException aggregateException:
                    return new Fault
                    {
                        Message = aggregateException.InnerException?.Message ?? "<No inner exception>",
                        Type = FaultType.Exception,
                    };

                default:
                    return new Fault
                    {
                        Message = e.Message,
                        Type = FaultType.Exception,
                    };
            }
        }

        /// <summary>
        /// Runs an action and reports its outcome as a Fault instead of throwing: Ok on success,
        /// otherwise the logged exception passed through Convert. The caption only labels the log
        /// entry.
        /// </summary>
        private static Fault Try(Action action, string caption)
        {
            var fault = Ok;

            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                LogHelper.Log(e, caption);

                fault = Convert(e);
            }

            return fault;
        }

        /// <summary>
        /// Every handler subscribed here is removed again in DisconnectEvents, so the two lists
        /// have to stay in step.
        /// </summary>
        private void ConnectEvents()
        {
            KernelDataForwarder.Instance.PhysicalFilePathRequested += OnPhysicalFilePathRequested;

            backplane.Initialized += OnInitialized;
            backplane.Loaded += OnLoaded;
            backplane.Unloaded += OnUnloaded;
            backplane.Continued += OnContinued;
            backplane.Paused += OnPaused;
            backplane.Started += OnStarted;
            backplane.Stopped += OnStopped;
            backplane.Terminated += OnTerminated;
            backplane.ApplicationProcessSettingChanged += OnApplicationProcessSettingChanged;
            backplane.Configuration.SimulationSettingChanged += OnSimulationSettingChanged;
        }

        private void DisconnectEvents()
        {
            KernelDataForwarder.Instance.PhysicalFilePathRequested -= OnPhysicalFilePathRequested;

            backplane.Initialized -= OnInitialized;
            backplane.Loaded -= OnLoaded;
            backplane.Unloaded -= OnUnloaded;
            backplane.Continued -= OnContinued;
            backplane.Paused -= OnPaused;
            backplane.Started -= OnStarted;
            backplane.Stopped -= OnStopped;
            backplane.Terminated -= OnTerminated;
            backplane.ApplicationProcessSettingChanged -= OnApplicationProcessSettingChanged;
            backplane.Configuration.SimulationSettingChanged -= OnSimulationSettingChanged;
        }

        /// <summary>
        /// Backplane notifications are one-way: they write a message and wait for no reply.
        /// OnInitialized is the only one of the lifecycle handlers that carries data, the
        /// initialized executable.
        /// </summary>
        private void OnInitialized(object sender, InitializedEventArgs e)
        {
            var message = new SimToAppMan
            {
                Initialized = new AppManInitializedEvent
                {
                    ExecutableApplication = e.Executable
                }
            };

            WriteMessage(message);
        }

        private void OnLoaded(object sender, EventArgs e)
        {
            var message = new SimToAppMan
            {
                Loaded = new AppManEmpty()
            };

            WriteMessage(message);
        }

        /// <summary>
        /// The simulation time in the event args is not forwarded; the peer only learns that the
        /// state changed.
        /// </summary>
        private void OnUnloaded(object sender, SimulationTimeEventArgs e)
        {
            var message = new SimToAppMan
            {
                Unloaded = new AppManEmpty()
            };

            WriteMessage(message);
        }

        private void OnContinued(object sender, SimulationTimeEventArgs e)
        {
            var message = new SimToAppMan
            {
                Continued = new AppManEmpty()
            };

            WriteMessage(message);
        }

        private void OnPaused(object sender, SimulationTimeEventArgs e)
        {
            var message = new SimToAppMan
            {
                Paused = new AppManEmpty()
            };

            WriteMessage(message);
        }

        private void OnStarted(object sender, SimulationTimeEventArgs e)
        {
            var message = new SimToAppMan
            {
                Started = new AppManEmpty()
            };

            WriteMessage(message);
        }

        private void OnStopped(object sender, SimulationTimeEventArgs e)
        {
            var message = new SimToAppMan
            {
                Stopped = new AppManEmpty()
            };

            WriteMessage(message);
        }

        private void OnTerminated(object sender, SimulationTimeEventArgs e)
        {
            var message = new SimToAppMan
            {
                Terminated = new AppManEmpty()
            };

            WriteMessage(message);
        }

        private void OnApplicationProcessSettingChanged(object sender, ApplicationProcessSettingEventArgs e)
        {
            var message = new SimToAppMan
            {
                ProcessSettingChanged = new AppManProcessSettingEvent
                {
                    ApplicationProcessSetting = e.Setting
                }
            };

            WriteMessage(message);
        }

        /// <summary>
        /// Exactly one field of the oneof is set per event, and times are converted from
        /// nanoseconds to seconds as in the init request. A setting of any other kind ends the
        /// method without sending anything.
        /// </summary>
        private void OnSimulationSettingChanged(object sender, SimulationSettingEventArgs e)
        {
            var simSetting = new AppManSimSetting();

            switch (e.SimulationSetting.SettingCase)
            {
                case SimulationSetting.SettingOneofCase.PauseTimeInNanoseconds:
                    simSetting.PauseTimeInSeconds =
                        SimulationTime.ConvertNanosecondsToSeconds(e.SimulationSetting.PauseTimeInNanoseconds);
                    break;
                case SimulationSetting.SettingOneofCase.RealTimeFactor:
                    simSetting.RealTimeFactor = e.SimulationSetting.RealTimeFactor;
                    break;
                case SimulationSetting.SettingOneofCase.StepTimeInNanoseconds:
                    simSetting.StepTimeInSeconds =
                        SimulationTime.ConvertNanosecondsToSeconds(e.SimulationSetting.StepTimeInNanoseconds);
                    break;
                case SimulationSetting.SettingOneofCase.StopTimeInNanoseconds:
                    simSetting.StopTimeInSeconds =
                        SimulationTime.ConvertNanosecondsToSeconds(e.SimulationSetting.StopTimeInNanoseconds);
                    break;
                default:
                    return;
            }

            var message = new SimToAppMan
            {
                SimSettingChanged = new AppManSimSettingEvent
                {
                    SimulationSetting = simSetting
                }
            };

            WriteMessage(message);
        }

        /// <summary>
        /// Runs on whichever thread raises the forwarder event and blocks it until the peer answers
        /// or five minutes pass. The file type enum is sent as its int value. A fault in the reply
        /// throws out of the handler before SetResult is called.
        /// </summary>
        private void OnPhysicalFilePathRequested(object sender, PhysicalFilePathEventArgs e)
        {
            var send = new SimToAppMan
            {
                GetFilePathRequest = new AppManGetFilePathRequest
                {
                    ApplicationId = e.ApplicationId,
                    FileType = (int)e.FileType,
                    TargetFileName = e.TargetFileName
                }
            };

            WriteMessage(send);

            var message = WaitForResponse(getPhysicalFilePathResponseChannel);
            CheckFault(message.Fault);

            e.SetResult(message.FilePath);
        }

        /// <summary>
        /// Reads one frame at a time, routes replies to their channels and starts the handling of
        /// peer commands. The loop ends when the stop flag is set, when the peer closes the socket,
        /// or on any exception.
        /// </summary>
        private void DoReceiving()
        {
            try
            {
                while (!stopReceiverThread)
                {
                    // A fresh message is needed for each frame because MergeFrom adds to existing
                    // fields; reusing one instance would mix the contents of successive frames.
                    var received = new AppManToSim();

                    // False means a read returned no bytes, so the peer has closed the connection.
                    // Outside Dispose that means losing the Application Manager, so the user is
                    // told and the simulator is asked to shut down.
                    if (!ReadMessage(received))
                    {
                        if (!stopReceiverThread)
                        {
                            new ErrorMessage(Resources.CouldNotReadApplicationManagerMessage).Submit();
                            KernelDataForwarder.Instance.RequestSimulatorShutdown();
                        }

                        break;
                    }

                    // Message kinds not listed here, including a message with no case set, are
                    // ignored and the loop goes on reading.
                    switch (received.MessageCase)
                    {
                        case AppManToSim.MessageOneofCase.AppManInitializeResponse:
                            applicationManagerInitResponseChannel.Send(received.AppManInitializeResponse);
                            break;
                        case AppManToSim.MessageOneofCase.RegisterClientResponse:
                            registerClientResponseChannel.Send(received.RegisterClientResponse);
                            break;
                        case AppManToSim.MessageOneofCase.UnregisterClientResponse:
                            unregisterClientResponseChannel.Send(received.UnregisterClientResponse);
                            break;
                        case AppManToSim.MessageOneofCase.SetAccessLevelResponse:
                            setAccessLevelResponseChannel.Send(received.SetAccessLevelResponse);
                            break;
                        case AppManToSim.MessageOneofCase.EnsureAccessLevelResponse:
                            ensureAccessLevelResponseChannel.Send(received.EnsureAccessLevelResponse);
                            break;
                        case AppManToSim.MessageOneofCase.ClientsChanged:
                            // The callback runs inline on this thread, so reading pauses until it
                            // returns.
                            clientsChanged(received.ClientsChanged.Clients);
                            break;
                        case AppManToSim.MessageOneofCase.LoadRequest:
                            // Commands hand their work to the thread pool and return at once so
                            // this loop keeps reading. A backplane call that waited on one of the
                            // reply channels could otherwise never be answered, since only this
                            // loop fills them.
                            LoadRequest(received.LoadRequest);
                            break;
                        case AppManToSim.MessageOneofCase.UnloadRequest:
                            UnloadRequest();
                            break;
                        case AppManToSim.MessageOneofCase.StartRequest:
                            StartRequest();
                            break;
                        case AppManToSim.MessageOneofCase.StopRequest:
                            StopRequest();
                            break;
                        case AppManToSim.MessageOneofCase.PauseRequest:
                            PauseRequest();
                            break;
                        case AppManToSim.MessageOneofCase.StepRequest:
                            StepRequest();
                            break;
                        case AppManToSim.MessageOneofCase.SetSimSettingRequest:
                            SetSimulationSettingRequest(received);
                            break;
                        case AppManToSim.MessageOneofCase.SetProcessSettingRequest:
                            SetApplicationProcessRequest(received);
                            break;
                        case AppManToSim.MessageOneofCase.GetFilePathResponse:
                            getPhysicalFilePathResponseChannel.Send(received.GetFilePathResponse);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // During Dispose the socket is closed or already gone, so a failing read is expected.
                if (!stopReceiverThread)
                {
                    LogFile.Default.Error($"Unexpected error in {ApplicationManagerThreadName}. The thread will be stopped. Reason: {e}");
                    new ErrorMessage(Resources.ApplicationManagerServiceClient_UnexpectedException).Submit();

                    KernelDataForwarder.Instance.RequestSimulatorShutdown();
                }
            }
        }

        /// <summary>
        /// A reply is always sent, carrying Ok or the fault from the failed call, so the peer is
        /// never left without an answer to this command.
        /// </summary>
        private void SetApplicationProcessRequest(AppManToSim received)
        {
            Task.Run(() =>
            {
                var fault = Try
                    (
                        () => backplane.SetApplicationProcessSetting(
                                received.SetProcessSettingRequest.ApplicationProcessSetting)
                            .Wait(),
                        "setting application setting"
                    );

                var response = new SimToAppMan
                {
                    SetProcessSettingResponse = new AppManResponse
                    {
                        Fault = fault
                    }
                };

                WriteMessage(response);
            });
        }

        /// <summary>
        /// Maps the seconds-based setting from the peer back to the nanosecond SimulationSetting.
        /// An unset or unknown kind throws ArgumentOutOfRangeException inside Try, so the peer
        /// receives an Exception fault and the receiver thread is not affected.
        /// </summary>
        private void SetSimulationSettingRequest(AppManToSim received)
        {
            Task.Run(() =>
            {
                var fault = Try(() =>
                {
                    var setting = new SimulationSetting();
                    AppManSimSetting simSetting = received.SetSimSettingRequest.SimulationSetting;
                    switch (simSetting.SettingCase)
                    {
                        case AppManSimSetting.SettingOneofCase.StopTimeInSeconds:
                            setting.StopTimeInNanoseconds =
                                SimulationTime.ConvertSecondsToNanoseconds(simSetting.StopTimeInSeconds);
                            break;
                        case AppManSimSetting.SettingOneofCase.PauseTimeInSeconds:
                            setting.PauseTimeInNanoseconds =
                                SimulationTime.ConvertSecondsToNanoseconds(simSetting.PauseTimeInSeconds);
                            break;
                        case AppManSimSetting.SettingOneofCase.StepTimeInSeconds:
                            setting.StepTimeInNanoseconds =
                                SimulationTime.ConvertSecondsToNanoseconds(simSetting.StepTimeInSeconds);
                            break;
                        case AppManSimSetting.SettingOneofCase.RealTimeFactor:
                            setting.RealTimeFactor = simSetting.RealTimeFactor;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    // Wait() blocks this pool thread until the backplane has applied the setting,
                    // so the reply goes out only after that.
                    backplane.Configuration.SetSimulationSetting(setting).Wait();
                }, "setting simulation setting");

                var response = new SimToAppMan
                {
                    SetSimSettingResponse = new AppManResponse
                    {
                        Fault = fault
                    }
                };

                WriteMessage(response);
            });
        }

        /// <summary>
        /// Step, Pause, Stop, Start and Unload all share this shape: run the backplane call on the
        /// pool, wait for it, and reply with Ok or the fault. Commands are not queued, so two
        /// commands that arrive close together can run at the same time.
        /// </summary>
        private void StepRequest()
        {
            Task.Run(() =>
            {
                var fault = Try(() => backplane.Step().Wait(), "stepping simulation");

                var response = new SimToAppMan
                {
                    StepResponse = new AppManResponse
                    {
                        Fault = fault
                    }
                };

                WriteMessage(response);
            });
        }

        private void PauseRequest()
        {
            Task.Run(() =>
            {
                var fault = Try(() => backplane.Pause().Wait(), "pausing simulation");

                var response = new SimToAppMan
                {
                    PauseResponse = new AppManResponse
                    {
                        Fault = fault
                    }
                };

                WriteMessage(response);
            });
        }

        private void StopRequest()
        {
            Task.Run(() =>
            {
                var fault = Try(() => backplane.Stop().Wait(), "stopping simulation");

                var response = new SimToAppMan
                {
                    StopResponse = new AppManResponse
                    {
                        Fault = fault
                    }
                };

                WriteMessage(response);
            });
        }

        private void StartRequest()
        {
            Task.Run(() =>
            {
                var fault = Try(() => backplane.Start().Wait(), "starting simulation");

                var response = new SimToAppMan
                {
                    StartResponse = new AppManResponse
                    {
                        Fault = fault
                    }
                };

                WriteMessage(response);
            });
        }

        private void UnloadRequest()
        {
            Task.Run(() =>
            {
                var fault = Try(() => backplane.Unload().Wait(), "unloading OSA file");

                var response = new SimToAppMan
                {
                    UnloadResponse = new AppManResponse
                    {
                        Fault = fault
                    }
                };

                WriteMessage(response);
            });
        }

        private void LoadRequest(AppManLoadRequest request)
        {
            // The OSA path from the request is passed as both constructor arguments.
            var uploadFile = new UploadedFile(request.OsaFilePath, request.OsaFilePath);

            Task.Run(() =>
            {
                ExecutableApplication executable = null;

                var osaId = request.OsaId;

                // Initialize has to complete before Load. If Initialize fails, Load is not called
                // and executable stays null in the reply, while OsaId is echoed back unchanged
                // either way.
                var fault = Try(() =>
                {
                    var task = backplane.Initialize(uploadFile);
                    executable = task.Result;

                    backplane.Load().Wait();
                }, "loading OSA file");

                var response = new SimToAppMan
                {
                    LoadResponse = new AppManLoadResponse
                    {
                        Fault = fault,
                        ExecutableApplication = executable,
                        OsaId = osaId
                    }
                };

                WriteMessage(response);
            });
        }

        /// <summary>
        /// Frame layout: a 4-byte length from BitConverter in the machine's byte order, followed by
        /// the protobuf body. For example, a 300-byte message on a little-endian machine is
        /// preceded by the bytes 2C 01 00 00.
        /// </summary>
        private void WriteMessage(Google.Protobuf.IMessage message)
        {
            lock (sendLock)
            {
                var currentStream = stream;

                // Before Startup has set the stream, the message is dropped without error.
                if (currentStream == null)
                {
                    return;
                }

                var size = message.CalculateSize();
                var packedSize = BitConverter.GetBytes(size);

                currentStream.Write(packedSize, 0, packedSize.Length);

                // The prefix and the body are both written inside the lock; releasing it between
                // them would let another thread's frame land in the middle.
                message.WriteTo(currentStream);
            }
        }

        /// <summary>
        /// Reads the 4-byte prefix, then exactly that many bytes, and merges them into the given
        /// message. Returns false when the peer closes the socket during either read.
        /// </summary>
        private bool ReadMessage(Google.Protobuf.IMessage message)
        {
            var sizeArray = new byte[4];

            if (!ReadExactCountOfBytes(sizeArray, 0, 4))
            {
                return false;
            }

            var size = BitConverter.ToInt32(sizeArray, 0);
            var buffer = new byte[size];

            if (!ReadExactCountOfBytes(buffer, 0, size))
            {
                return false;
            }

            message.MergeFrom(buffer);
            return true;
        }

        /// <summary>
        /// Receive can return fewer bytes than requested, so the loop moves through the buffer. For
        /// example, with count 4, a first Receive of 3 bytes moves offset to 3 and count to 1, and
        /// a second Receive of 1 byte returns true. A return of 0 means the peer has closed the
        /// connection.
        /// </summary>
        private bool ReadExactCountOfBytes(byte[] buffer, int offset, int count)
        {
            while (true)
            {
                // Reads from the socket directly rather than through the NetworkStream used for
                // writing.
                var available = tcpClient.Client.Receive(buffer, offset, count, SocketFlags.None, out _);

                if (available == 0)
                {
                    return false;
                }

                if (available == count)
                {
                    return true;
                }

                offset += available;
                count -= available;
            }
        }
    }
}
