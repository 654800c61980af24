/*
 * Tests the kernel's application-manager client against a fake manager that exchanges
 * size-prefixed protobuf frames over a loopback TCP socket. FakeManager publishes its listening
 * port in the shared memory block the client reads, runs the client's Startup on another task,
 * accepts the connection and answers the initialize request, so every test begins with a
 * connected, initialized client. Tests then play the manager by hand: Send writes an AppManToSim
 * frame, and Read blocks for the next SimToAppMan frame and asserts its case, so the Read calls
 * must follow the order in which the client sends. The last test instead connects a gRPC client to
 * a host started with the manager enabled and watches ClientsChanged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using torneTec.Veos.Components;
using torneTec.Veos.Components.BackplaneManager;
using torneTec.Veos.Components.SimulatorKernel.Internal;
using torneTec.Veos.Components.SimulatorKernel.Internal.Services;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Interprocess;
using Xunit;
using Case = torneTec.Veos.Contracts.VeosKernel.SimToAppMan.MessageOneofCase;

namespace SimulatorKernel.Tests
{
    public class ApplicationManagerTests
    {
        [Fact]
        public void StartupSendsSettingsInSecondsAndFtpFolder()
        {
            // Declared before the manager, so the using order disposes the manager first and the
            // host last.
            using var host = new KernelHost();
            using var manager = new FakeManager();

            var settings = manager.Backplane.GetSettingsSnapshot().SimulationSettings;
            // The step time travels in seconds, so a step of 1_000_000 ns must arrive as 0.001.
            Assert.Equal(settings.StepTimeInNanoseconds / 1e9, manager.Initialize.StepTime);
            Assert.Equal(settings.RealTimeFactor, manager.Initialize.RealTimeFactor);
            Assert.Equal(UserSettings.Instance.SerialNumber, manager.Initialize.SerialNumber);
            // Only the last folder name is compared, so the check does not depend on where the ftp
            // folder is created.
            Assert.Equal("ftp", Path.GetFileName(manager.Initialize.FtpDirectoryPath));
        }

        [Fact]
        public async Task FaultReplyRaisesTheConvertedException()
        {
            using var host = new KernelHost();
            using var manager = new FakeManager();

            // SetAccessLevel blocks until the manager answers, so it runs on another task while
            // this thread acts as the manager.
            var call = Task.Run(() => manager.Client.SetAccessLevel(new AppManClient { ClientId = "a" }, AccessLevelType.Control));
            // The request is read before the reply is sent, so the reply always answers a call
            // already in flight.
            Assert.Equal(AccessLevelType.Control, manager.Read(Case.SetAccessLevelRequest).SetAccessLevelRequest.AccessLevel);
            // The fault type is expected to come back to the caller as an exception of that type,
            // with the fault's message unchanged.
            manager.Send(new AppManToSim { SetAccessLevelResponse = new AppManResponse { Fault = new Fault { Type = FaultType.AccessRestrictionException, Message = "b holds it" } } });

            Assert.Equal("b holds it", (await Assert.ThrowsAsync<AccessRestrictionException>(() => call)).Message);
        }

        [Fact]
        public void LoadRequestInitializesAndLoadsAndAnswersWithApplicationAndOsaId()
        {
            using var host = new KernelHost();
            using var manager = new FakeManager();
            // The file name without its extension, appman, is the application name checked in the
            // replies below.
            var osa = Path.Combine(Path.GetTempPath(), "appman.osa");
            System.IO.File.WriteAllText(osa, "application");

            // One load request yields, in this order, Initialized, GetFilePathRequest, Loaded and
            // LoadResponse, so the Reads below must keep that order.
            manager.Send(new AppManToSim { LoadRequest = new AppManLoadRequest { OsaFilePath = osa, OsaId = 42 } });
            Assert.Equal("appman", manager.Read(Case.Initialized).Initialized.ExecutableApplication.Name);
            Assert.Equal("appman", manager.Read(Case.GetFilePathRequest).GetFilePathRequest.ApplicationId);
            // A Fault with no fields set lets loading go on, as the Loaded message read next
            // shows.
            manager.Send(new AppManToSim { GetFilePathResponse = new AppManGetFilePathResponse { Fault = new Fault(), FilePath = Path.Combine(Path.GetTempPath(), "appman.log") } });
            manager.Read(Case.Loaded);
            var response = manager.Read(Case.LoadResponse).LoadResponse;

            Assert.Equal(FaultType.Ok, response.Fault.Type);
            Assert.Equal("appman", response.ExecutableApplication.Name);
            // The OsaId given in the request, 42, is echoed in the response.
            Assert.Equal(42, response.OsaId);
            Assert.Equal(SimulatorStateType.Stopped, manager.Backplane.GetSettingsSnapshot().SimulatorState);
        }

        [Fact]
        public async Task StartRequestInAForbiddenStateComesBackWithAnExceptionFault()
        {
            using var host = new KernelHost();
            using var manager = new FakeManager();
            // Starting a backplane with nothing loaded fails; its message is taken from the
            // backplane so the test does not fix the wording.
            var expected = (await Assert.ThrowsAnyAsync<Exception>(() => manager.Backplane.Start())).Message;

            manager.Send(new AppManToSim { StartRequest = new AppManEmpty() });
            var fault = manager.Read(Case.StartResponse).StartResponse.Fault;

            // The failure is not thrown across the socket but comes back as a fault of type
            // Exception carrying the same message.
            Assert.Equal(FaultType.Exception, fault.Type);
            Assert.Equal(expected, fault.Message);
        }

        [Fact]
        public void ManagerClosingTheConnectionRequestsShutdown()
        {
            using var host = new KernelHost();
            using var manager = new FakeManager();
            using var shutdown = new ManualResetEventSlim();
            EventHandler requested = (sender, e) => shutdown.Set();
            // The event lives on a process-wide singleton, so the handler is removed in finally to
            // keep it from firing in later tests.
            KernelDataForwarder.Instance.SimulatorShutdownRequested += requested;
            try
            {
                // Only the manager's side of the socket is closed; no message is sent first.
                manager.Close();
                // The wait is bounded at 5 s so a missing shutdown request fails the test instead
                // of hanging it.
                Assert.True(shutdown.Wait(TimeSpan.FromSeconds(5)));
            }
            finally
            {
                KernelDataForwarder.Instance.SimulatorShutdownRequested -= requested;
            }
        }

        [Fact]
        public async Task KernelWithTheManagerTellsTheHostWhenClientsComeAndGo()
        {
            // ClientsChanged may fire on another thread; the blocking collection lets the test
            // wait for each list in turn.
            var lists = new BlockingCollection<string[]>();
            using var host = new KernelHost(applicationManager: true);
            host.Kernel.ClientsChanged += (sender, e) => lists.Add(e.Clients.ToArray());
            // Start comes after the handler is attached, so no change can be raised before the
            // test listens.
            host.Start();
            var channel = new Channel("127.0.0.1", host.Port, ChannelCredentials.Insecure);
            var service = new VeosKernelService.VeosKernelServiceClient(channel);
            var client = new Client { ClientId = Guid.NewGuid().ToString(), UserName = "tester" };

            using (var call = service.Connect(new ConnectRequest { Client = client }))
            {
                // The first streamed response shows the connection is accepted; the registered
                // list is expected by then.
                Assert.True(await call.ResponseStream.MoveNext());
                Assert.True(lists.TryTake(out var registered, TimeSpan.FromSeconds(5)));
                // Each entry is a line of text; it only has to contain the client id and the user
                // name.
                Assert.Contains(registered, line => line.Contains(client.ClientId) && line.Contains("tester"));
                service.Disconnect(new DisconnectRequest { Client = client });
            }

            Assert.True(lists.TryTake(out var unregistered, TimeSpan.FromSeconds(5)));
            // The list raised after Disconnect must no longer mention the client id.
            Assert.DoesNotContain(unregistered, line => line.Contains(client.ClientId));
            await channel.ShutdownAsync();
        }

        /// <summary>Listens where the kernel's client looks for the manager; answers its initialize request.</summary>
        private sealed class FakeManager : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which the constructor then publishes.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly TcpClient connection;
            private readonly NetworkStream stream;

            public FakeManager()
            {
                listener.Start();
                // Four bytes hold the port as an int at offset 0 under the name the client looks
                // up.
                using (var sharedMemory = SharedMemory.CreateOrOpen("ApplicationManagerPort", 4, MemoryAccess.ReadWrite))
                {
                    sharedMemory.SerializeUnmanagedData(0, ((IPEndPoint)listener.LocalEndpoint).Port);
                }

                Backplane = SimulatorKernelComponent.BackplaneManager.Create();
                // The last argument ignores client list changes, which these tests do not watch.
                Client = new ApplicationManagerServiceClient(Backplane, new FtpServerAccess(), clients => { });
                // Startup connects and waits for the initialize response, so it must run on
                // another task while the constructor accepts and answers.
                var startup = Task.Run(Client.Startup);
                connection = listener.AcceptTcpClient();
                stream = connection.GetStream();
                // A 5 s read timeout turns a missing message into a test failure instead of a
                // blocked read.
                stream.ReadTimeout = 5000;
                Initialize = Read(Case.AppManInitializeRequest).AppManInitializeRequest;
                Send(new AppManToSim { AppManInitializeResponse = new AppManResponse { Fault = new Fault() } });
                // Startup must have finished once the response is sent, or the constructor fails.
                Assert.True(startup.Wait(TimeSpan.FromSeconds(5)));
            }

            public IBackplane Backplane { get; }

            public ApplicationManagerServiceClient Client { get; }

            public AppManInitializeRequest Initialize { get; }

            /// <summary>
            /// A frame is the message size as 4 bytes from BitConverter, in the machine's byte
            /// order, followed by the message; a 10-byte message goes out as 14 bytes.
            /// </summary>
            public void Send(AppManToSim message) => stream.Write(BitConverter.GetBytes(message.CalculateSize()).Concat(message.ToByteArray()).ToArray());

            /// <summary>
            /// Reads the 4-byte size, then exactly that many bytes, and parses them; a message of
            /// another case fails the test rather than being skipped.
            /// </summary>
            public SimToAppMan Read(Case expected)
            {
                var size = new byte[4];
                stream.ReadExactly(size);
                var buffer = new byte[BitConverter.ToInt32(size)];
                stream.ReadExactly(buffer);
                var message = SimToAppMan.Parser.ParseFrom(buffer);
                Assert.Equal(expected, message.MessageCase);
                return message;
            }

            /// <summary>
            /// Closes only the socket; client, listener and backplane stay until Dispose.
            /// </summary>
            public void Close() => connection.Close();

            /// <summary>
            /// The client is disposed before the socket and listener it talks through; the
            /// backplane is disposed only if it implements IDisposable.
            /// </summary>
            public void Dispose()
            {
                Client.Dispose();
                connection.Dispose();
                listener.Stop();
                (Backplane as IDisposable)?.Dispose();
            }
        }
    }
}
