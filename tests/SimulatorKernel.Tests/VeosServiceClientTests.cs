using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using torneTec.Veos.Components.SimulatorKernel.Internal;
using torneTec.Veos.Components.SimulatorKernel.Internal.Config;
using torneTec.Veos.Components.SimulatorKernel.Internal.Services;
using torneTec.Veos.Contracts.VeosConnectionService;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore;
using Xunit;
using Fault = torneTec.Veos.Contracts.VeosConnectionService.Fault;
using ShutdownRequest = torneTec.Veos.Contracts.VeosConnectionService.ShutdownRequest;

namespace SimulatorKernel.Tests
{
    public class VeosServiceClientTests
    {
        // The client probes the port again about every 5 s after a failed attempt.
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        [Fact]
        public void AnnouncesConfigAndAnswersShutdownRequestsWithTheirFault()
        {
            using var host = new KernelHost();
            var config = new SimulatorConfigFile();
            // The callback captures this variable, so setting it between requests decides how the
            // next request is answered.
            Exception toThrow = null;
            using var service = new ConnectionService();
            // The callback returns normally to accept a shutdown and throws to refuse it.
            using var client = new VeosServiceClient(config, (requester, force, newVersion) =>
            {
                if (toThrow != null)
                {
                    throw toThrow;
                }
            });
            client.Startup();

            // The first message after Startup is expected to be SimulatorStarted.
            var info = service.Next().SimulatorStarted.SimulatorInfo;
            // Protobuf messages compare by value; the port comes from the host, and every other
            // field comes from the config.
            Assert.Equal(new SimulatorInfo
            {
                Version = config.Version,
                RootDirectoryPath = config.RootDirectoryPath,
                ExecutablePath = config.ExecutablePath,
                SimulatorServiceTcpPort = host.Port,
                RemoteAccessEnabled = config.RemoteAccessEnabled,
            }, info);

            toThrow = new AccessRestrictionException("held by someone");
            // AccessRestrictionException maps to AccessRestriction, any other exception maps to
            // Unknown, and both keep their message; no exception gives None with an empty message.
            AssertFault(Fault.Types.Kind.AccessRestriction, "held by someone", service.Request(force: false));
            toThrow = new InvalidOperationException("broken");
            AssertFault(Fault.Types.Kind.Unknown, "broken", service.Request(force: false));
            toThrow = null;
            AssertFault(Fault.Types.Kind.None, string.Empty, service.Request(force: true));
        }

        [Fact]
        public void ConnectsAgainAfterTheServiceRestarts()
        {
            using var host = new KernelHost();
            using var client = new VeosServiceClient(new SimulatorConfigFile(), (requester, force, newVersion) => { });
            // Something that drops each connection: the port probe succeeds, the session fails.
            var dropping = new TcpListener(IPAddress.Loopback, 7215);
            dropping.Start();
            client.Startup();
            // Each accept blocks until the client connects; the listener stops only after two
            // connections have been taken and closed.
            dropping.AcceptTcpClient().Dispose();
            dropping.AcceptTcpClient().Dispose();
            dropping.Stop();

            // Disposing the first service kills its server; the second one on the same port must
            // receive a new SimulatorStarted.
            using (var first = new ConnectionService())
            {
                Assert.NotNull(first.Next().SimulatorStarted);
            }

            using var second = new ConnectionService();
            Assert.NotNull(second.Next().SimulatorStarted);
            // Request works here because session now holds the second server's stream.
            AssertFault(Fault.Types.Kind.None, string.Empty, second.Request(force: false));
        }

        [Fact]
        public void ShutdownThroughTheKernelRespectsAccessUnlessForced()
        {
            // The service already listens when host.Start() runs, so SimulatorStarted can be
            // awaited right after.
            using var service = new ConnectionService();
            using var host = new KernelHost(applicationManager: true);
            var clientLists = new BlockingCollection<string[]>();
            // Each change is copied into a thread-safe queue so the test thread can read the lists
            // later.
            host.Kernel.ClientsChanged += (sender, e) => clientLists.Add(e.Clients.ToArray());
            var shutdownRequests = 0;
            // Interlocked keeps the count right whichever thread raises the event.
            EventHandler onRequest = (sender, e) => Interlocked.Increment(ref shutdownRequests);
            KernelDataForwarder.Instance.SimulatorShutdownRequested += onRequest;
            var channel = new Channel("127.0.0.1", host.Port, ChannelCredentials.Insecure);
            try
            {
                host.Start();
                Assert.NotNull(service.Next().SimulatorStarted);

                // Another client connects and takes Control.
                var kernel = new VeosKernelService.VeosKernelServiceClient(channel);
                var other = new Client { ClientId = Guid.NewGuid().ToString(), HostName = "elsewhere", ProcessName = "other", UserName = "other" };
                using var connection = kernel.Connect(new ConnectRequest { Client = other });
                // The first response on the stream is awaited for up to Wait before it is checked.
                Assert.True(connection.ResponseStream.MoveNext().Wait(Wait));
                Assert.Equal(FaultType.Ok, connection.ResponseStream.Current.ConnectResponse.Fault.Type);
                Assert.Equal(FaultType.Ok, kernel.SetAccessLevel(new SetAccessLevelRequest { Client = other, AccessLevel = AccessLevelType.Control }).Fault.Type);

                // Control is held by the other client, so an unforced request is refused and
                // raises no shutdown event.
                var refused = service.Request(force: false);
                Assert.Equal(Fault.Types.Kind.AccessRestriction, refused.Type);
                Assert.NotEmpty(refused.Message);
                Assert.Equal(0, shutdownRequests);

                // The kernel's own client came and went again: the last list holds only the other one.
                var lists = Drain(clientLists);
                Assert.Contains(lists, list => list.Length == 2);
                Assert.Contains(other.ClientId, Assert.Single(lists.Last()));

                // A forced request ignores that restriction and raises the event exactly once.
                AssertFault(Fault.Types.Kind.None, string.Empty, service.Request(force: true));
                Assert.Equal(1, shutdownRequests);
            }
            finally
            {
                KernelDataForwarder.Instance.SimulatorShutdownRequested -= onRequest;
                channel.ShutdownAsync().Wait();
            }
        }

        private static void AssertFault(Fault.Types.Kind kind, string message, Fault fault)
        {
            Assert.Equal(kind, fault.Type);
            Assert.Equal(message, fault.Message);
        }

        /// <summary>Takes the client lists that arrived until none came for a second.</summary>
        private static string[][] Drain(BlockingCollection<string[]> lists) =>
            Enumerable.Range(0, 100).Select(_ => lists.TryTake(out var list, 1000) ? list : null).TakeWhile(list => list != null).ToArray();

        /// <summary>Serves VeosConnectionService on 127.0.0.1:7215 and keeps what the simulator sends.</summary>
        private sealed class ConnectionService : VeosConnectionService.VeosConnectionServiceBase, IDisposable
        {
            /// <summary>
            /// Messages from all sessions share this queue in arrival order.
            /// </summary>
            private readonly BlockingCollection<SimulatorToService> received = new BlockingCollection<SimulatorToService>();
            private readonly Server server;
            /// <summary>
            /// Written on a gRPC thread and read by the test thread, hence volatile; it stays null
            /// until the simulator opens its first session.
            /// </summary>
            private volatile IServerStreamWriter<ServiceToSimulator> session;

            public ConnectionService()
            {
                server = new Server
                {
                    Services = { VeosConnectionService.BindService(this) },
                    Ports = { new ServerPort("127.0.0.1", 7215, ServerCredentials.Insecure) },
                };
                server.Start();
            }

            public override async Task SimulatorSession(IAsyncStreamReader<SimulatorToService> requestStream, IServerStreamWriter<ServiceToSimulator> responseStream, ServerCallContext context)
            {
                session = responseStream;
                // The loop ends when the simulator closes its request stream.
                while (await requestStream.MoveNext())
                {
                    received.Add(requestStream.Current);
                }
            }

            /// <summary>
            /// Gives up after Wait (15 s) with a TimeoutException.
            /// </summary>
            public SimulatorToService Next() => received.TryTake(out var message, Wait) ? message : throw new TimeoutException("Nothing came from the simulator.");

            public Fault Request(bool force)
            {
                // The next queued message is taken as the answer, so no other message may be
                // pending when this is called.
                session.WriteAsync(new ServiceToSimulator { ShutdownRequest = new ShutdownRequest { Requester = "test", IgnoreAccessRestriction = force } }).Wait();
                return Next().ShutdownResponse.Fault;
            }

            /// <summary>
            /// KillAsync cancels running calls and frees port 7215 for the next server.
            /// </summary>
            public void Dispose() => server.KillAsync().Wait();
        }
    }
}
