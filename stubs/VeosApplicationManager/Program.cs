// Stands in for the application manager process (VeosApplicationManager) that the simulator kernel
// starts and talks to; not the real one. It keeps the clients and their access levels, answers the
// kernel's requests, prints what the kernel forwards, and sends the commands typed on its stdin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Google.Protobuf;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore.Interprocess;
using Case = torneTec.Veos.Contracts.VeosKernel.SimToAppMan.MessageOneofCase;

namespace torneTec.Veos.ApplicationManager
{
    internal static class Program
    {
        private const string Commands = "Commands: load <osa file> | unload | start | stop | pause | step | " +
            "set stoptime|pausetime|steptime|realtimefactor <number> | process <process> <name> <value>";

        private static readonly object sendLock = new object();
        private static readonly List<(AppManClient Client, AccessLevelType Level)> clients = new List<(AppManClient, AccessLevelType)>();
        private static NetworkStream stream;
        private static string ftpDirectoryPath = string.Empty;
        private static int lastOsaId;

        private static int Main()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var sharedMemory = SharedMemory.CreateOrOpen("ApplicationManagerPort", 4, MemoryAccess.ReadWrite))
            {
                sharedMemory.SerializeUnmanagedData(0, port);
            }

            Console.WriteLine($"VeosApplicationManager stand-in listening on 127.0.0.1:{port}");
            Console.Out.Flush();

            using var connection = listener.AcceptTcpClient();
            listener.Stop();
            stream = connection.GetStream();

            // Ctrl+C in the shared console reaches this process too: it ends when the kernel closes the connection.
            Console.CancelKeyPress += (sender, e) => e.Cancel = true;
            new Thread(ReadCommands) { IsBackground = true }.Start();

            for (var message = new SimToAppMan(); ReadMessage(message); message = new SimToAppMan())
            {
                Handle(message);
            }

            Console.WriteLine("Kernel connection closed, exiting");
            return 0;
        }

        private static void Handle(SimToAppMan message)
        {
            switch (message.MessageCase)
            {
                case Case.AppManInitializeRequest:
                    var init = message.AppManInitializeRequest;
                    ftpDirectoryPath = init.FtpDirectoryPath;
                    Console.WriteLine($"Initialize: ftp {init.FtpDirectoryPath} port {init.FtpPort}, stop/pause/step time {init.StopTime}/" +
                        $"{init.PauseTime}/{init.StepTime} s, real-time factor {init.RealTimeFactor}, serial {init.SerialNumber}, HIM off {init.DisableHim}");
                    Send(new AppManToSim { AppManInitializeResponse = new AppManResponse { Fault = Ok() } });
                    break;
                case Case.RegisterClientRequest:
                case Case.UnregisterClientRequest:
                    var register = message.MessageCase == Case.RegisterClientRequest;
                    var client = register ? message.RegisterClientRequest.Client : message.UnregisterClientRequest.Client;
                    lock (clients)
                    {
                        if (register && Find(client) < 0)
                        {
                            clients.Add((client, AccessLevelType.None));
                        }
                        else if (!register)
                        {
                            clients.RemoveAll(c => c.Client.ClientId == client?.ClientId);
                        }
                    }

                    SendClientsChanged();
                    var done = new AppManResponse { Fault = Ok() };
                    Send(register ? new AppManToSim { RegisterClientResponse = done } : new AppManToSim { UnregisterClientResponse = done });
                    break;
                case Case.SetAccessLevelRequest:
                    var set = message.SetAccessLevelRequest;
                    Send(new AppManToSim { SetAccessLevelResponse = new AppManResponse { Fault = SetLevel(set.Client, set.AccessLevel, false, out _) } });
                    break;
                case Case.EnsureAccessLevelRequest:
                    var ensure = message.EnsureAccessLevelRequest;
                    var fault = SetLevel(ensure.Client, ensure.AccessLevel, true, out var held);
                    Send(new AppManToSim { EnsureAccessLevelResponse = new AppManAccessResponse { Fault = fault, AccessLevel = held } });
                    break;
                case Case.GetFilePathRequest:
                    Send(new AppManToSim { GetFilePathResponse = GetFilePath(message.GetFilePathRequest) });
                    break;
                case Case.Initialized:
                    Console.WriteLine($"Event: Initialized, application {message.Initialized.ExecutableApplication?.Name}");
                    break;
                case Case.ProcessSettingChanged:
                    var process = message.ProcessSettingChanged.ApplicationProcessSetting;
                    Console.WriteLine($"Setting changed: process {process?.ApplicationProcess} {process?.Name} = {process?.Value}");
                    break;
                case Case.SimSettingChanged:
                    var setting = message.SimSettingChanged.SimulationSetting ?? new AppManSimSetting();
                    Console.WriteLine("Setting changed: " + setting.SettingCase switch
                    {
                        AppManSimSetting.SettingOneofCase.StopTimeInSeconds => $"stop time {setting.StopTimeInSeconds} s",
                        AppManSimSetting.SettingOneofCase.PauseTimeInSeconds => $"pause time {setting.PauseTimeInSeconds} s",
                        AppManSimSetting.SettingOneofCase.StepTimeInSeconds => $"step time {setting.StepTimeInSeconds} s",
                        _ => $"real-time factor {setting.RealTimeFactor}"
                    });
                    break;
                case Case.LoadResponse:
                    var load = message.LoadResponse;
                    Console.WriteLine($"LoadResponse (osa id {load.OsaId}): {Describe(load.Fault)}, application {load.ExecutableApplication?.Name ?? "none"}");
                    break;
                default:
                    var reply = message.MessageCase switch
                    {
                        Case.UnloadResponse => message.UnloadResponse,
                        Case.StartResponse => message.StartResponse,
                        Case.StopResponse => message.StopResponse,
                        Case.PauseResponse => message.PauseResponse,
                        Case.StepResponse => message.StepResponse,
                        Case.SetSimSettingResponse => message.SetSimSettingResponse,
                        Case.SetProcessSettingResponse => message.SetProcessSettingResponse,
                        _ => null
                    };

                    // The rest are the events without content: Loaded, Unloaded, Continued, Paused, Started, Stopped, Terminated.
                    Console.WriteLine(reply == null ? $"Event: {message.MessageCase}" : $"{message.MessageCase}: {Describe(reply.Fault)}");
                    break;
            }
        }

        /// <summary>
        /// None &lt; Control &lt; Admin &lt; Owner: a level above None is granted only while no other client
        /// holds one. Ensure keeps a level that already suffices; both put the level held before in held.
        /// </summary>
        private static Fault SetLevel(AppManClient client, AccessLevelType level, bool ensure, out AccessLevelType held)
        {
            lock (clients)
            {
                var index = Find(client);
                held = index >= 0 ? clients[index].Level : AccessLevelType.None;
                if (index < 0)
                {
                    return Refused(FaultType.VeosCoreException, $"Client {client?.ClientId} is not registered.");
                }

                if (ensure && held >= level)
                {
                    return Ok();
                }

                var holder = clients.Where((c, i) => i != index && c.Level > AccessLevelType.None).FirstOrDefault();
                if (level > AccessLevelType.None && holder.Client != null)
                {
                    return Refused(FaultType.AccessRestrictionException, $"Access denied: {holder.Client.UserName} on {holder.Client.HostName} " +
                        $"({holder.Client.ProcessName}, client {holder.Client.ClientId}) holds {holder.Level} access.");
                }

                clients[index] = (clients[index].Client, level);
                Console.WriteLine($"Access level of client {client.ClientId}: {held} -> {level}");
                return Ok();
            }
        }

        private static AppManGetFilePathResponse GetFilePath(AppManGetFilePathRequest request)
        {
            try
            {
                var path = Path.Combine(ftpDirectoryPath, request.ApplicationId, request.TargetFileName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Console.WriteLine($"File path for {request.ApplicationId}: {path}");
                return new AppManGetFilePathResponse { Fault = Ok(), FilePath = path };
            }
            catch (Exception e)
            {
                return new AppManGetFilePathResponse { Fault = Refused(FaultType.VeosCoreException, e.Message) };
            }
        }

        private static void SendClientsChanged()
        {
            var changed = new AppManClientsChanged();
            lock (clients)
            {
                changed.Clients.AddRange(clients.Select(c => $"{c.Client.UserName} {c.Client.HostName} {c.Client.ProcessName} {c.Client.ClientId} {c.Level}"));
            }

            Console.WriteLine($"Clients changed: {changed.Clients.Count} registered");
            Send(new AppManToSim { ClientsChanged = changed });
        }

        /// <summary>Reads the lines typed on stdin (shared with the kernel's console) until it ends.</summary>
        private static void ReadCommands()
        {
            try
            {
                for (var line = Console.In.ReadLine(); line != null; line = Console.In.ReadLine())
                {
                    var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                    {
                        continue;
                    }

                    var request = Command(words, line.Trim());
                    Console.WriteLine(request == null ? Commands : $"Sending {request.MessageCase}");
                    if (request != null)
                    {
                        Send(request);
                    }
                }
            }
            catch (IOException)
            {
                // stdin gone: stop reading
            }
        }

        private static AppManToSim Command(string[] words, string line) => (words[0], words.Length) switch
        {
            ("load", > 1) => new AppManToSim
            {
                LoadRequest = new AppManLoadRequest { OsaFilePath = Path.GetFullPath(line.Substring(4).Trim()), OsaId = Interlocked.Increment(ref lastOsaId) }
            },
            ("unload", 1) => new AppManToSim { UnloadRequest = new AppManEmpty() },
            ("start", 1) => new AppManToSim { StartRequest = new AppManEmpty() },
            ("stop", 1) => new AppManToSim { StopRequest = new AppManEmpty() },
            ("pause", 1) => new AppManToSim { PauseRequest = new AppManEmpty() },
            ("step", 1) => new AppManToSim { StepRequest = new AppManEmpty() },
            ("set", 3) when double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) => words[1] switch
            {
                "stoptime" => SimSetting(new AppManSimSetting { StopTimeInSeconds = value }),
                "pausetime" => SimSetting(new AppManSimSetting { PauseTimeInSeconds = value }),
                "steptime" => SimSetting(new AppManSimSetting { StepTimeInSeconds = value }),
                "realtimefactor" => SimSetting(new AppManSimSetting { RealTimeFactor = value }),
                _ => null
            },
            ("process", >= 4) => new AppManToSim
            {
                SetProcessSettingRequest = new AppManProcessSettingRequest
                {
                    ApplicationProcessSetting = new ApplicationProcessSetting { ApplicationProcess = words[1], Name = words[2], Value = string.Join(" ", words.Skip(3)) }
                }
            },
            _ => null
        };

        private static AppManToSim SimSetting(AppManSimSetting setting) =>
            new AppManToSim { SetSimSettingRequest = new AppManSimSettingRequest { SimulationSetting = setting } };

        private static Fault Ok() => new Fault { Type = FaultType.Ok, Message = string.Empty };

        private static Fault Refused(FaultType type, string text)
        {
            Console.WriteLine("Refused: " + text);
            return new Fault { Type = type, Message = text };
        }

        private static string Describe(Fault fault) => fault == null || fault.Type == FaultType.Ok ? "Ok" : $"{fault.Type}: {fault.Message}";

        private static int Find(AppManClient client) => clients.FindIndex(c => c.Client.ClientId == client?.ClientId);

        /// <summary>One frame: a 4-byte length (BitConverter, the machine's byte order), then the protobuf bytes.</summary>
        private static void Send(AppManToSim message)
        {
            var bytes = message.ToByteArray();
            lock (sendLock)
            {
                try
                {
                    stream.Write(BitConverter.GetBytes(bytes.Length));
                    stream.Write(bytes);
                }
                catch (IOException e)
                {
                    Console.WriteLine($"Could not send {message.MessageCase}: {e.Message}");
                }
            }
        }

        /// <summary>Reads one frame into the message; false once the connection has ended.</summary>
        private static bool ReadMessage(SimToAppMan message)
        {
            try
            {
                var size = new byte[4];
                var buffer = stream.ReadAtLeast(size, 4, false) == 4 ? new byte[BitConverter.ToInt32(size, 0)] : null;
                if (buffer == null || stream.ReadAtLeast(buffer, buffer.Length, false) < buffer.Length)
                {
                    return false;
                }

                message.MergeFrom(buffer);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
