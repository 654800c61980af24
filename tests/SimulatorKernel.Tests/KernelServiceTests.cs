/*
 * Drives the kernel's gRPC service end to end with a Grpc.Core client on a started KernelHost.
 * Kernel owns the host and channel and wraps each RPC so tests compare fault types directly.
 * Callbacks pumps one client's Connect stream on a background task into a blocking queue; Expect
 * takes from that queue until a callback of the wanted case arrives and keeps the others pending,
 * so tests may ask for callbacks out of order. Load, Start and Stop go to the backplane field read
 * by reflection, since the service offers no such calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using torneTec.Veos.Components.ApplicationCoreServices.Environment;
using torneTec.Veos.Components.BackplaneManager;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore;
using Xunit;
using Xunit.Sdk;
using Case = torneTec.Veos.Contracts.VeosKernel.ConnectStreamResponse.ResponseOneofCase;

namespace SimulatorKernel.Tests;

/// <summary>The kernel's gRPC service (issue 7) through a Grpc.Core client on a free port.</summary>
public class KernelServiceTests
{
    /// <summary>
    /// Shared by all tests; C is never connected and serves wherever an unknown client is wanted.
    /// </summary>
    private static readonly Client A = NewClient("a"), B = NewClient("b"), C = NewClient("c");

    [Fact]
    public async Task ConnectPingAndDisconnect()
    {
        using var kernel = new Kernel(applicationManager: true);
        using var callbacks = kernel.Connect(A);
        var first = callbacks.All[0].ConnectResponse;
        // A fresh kernel accepts the connection with no fault and reports Noinit.
        Assert.Equal((FaultType.Ok, SimulatorStateType.Noinit), (first.Fault.Type, first.State));
        Assert.Equal(Dns.GetHostName(), first.VeosKernelInfo.HostName);
        Assert.NotNull(first.SimulationSettings);

        // Pings arrive unasked; two in a row, 0.6 to 1.6 s apart, pin the interval near one
        // second.
        callbacks.Expect(Case.Ping, 2.5);
        var clock = Stopwatch.StartNew();
        callbacks.Expect(Case.Ping, 2.5);
        Assert.InRange(clock.Elapsed.TotalSeconds, 0.6, 1.6);
        // Two pings from A on one client stream, then completion, must get a single response.
        using (var ping = kernel.Service.Ping())
        {
            await ping.RequestStream.WriteAsync(new() { Client = A });
            await ping.RequestStream.WriteAsync(new() { Client = A });
            await ping.RequestStream.CompleteAsync();
            Assert.NotNull(await ping.ResponseAsync);
        }

        // Disconnect ends A's stream within 3 s; a second disconnect, or one for C, gives
        // NotConnected.
        Assert.Equal(FaultType.Ok, kernel.Disconnect(A));
        Assert.Same(callbacks.Ended, await Task.WhenAny(callbacks.Ended, Task.Delay(3000)));
        Assert.Equal(FaultType.NotConnected, kernel.Disconnect(A));
        Assert.Equal(FaultType.NotConnected, kernel.Disconnect(C));
    }

    [Fact]
    public async Task InitializeAndEngineCallbacksReachTheClients()
    {
        using var kernel = new Kernel(applicationManager: true);
        // Only A asks for periodic simulation time; B is checked at the end to have received none.
        using var periodic = kernel.Connect(A, periodicTime: true);
        using var plain = kernel.Connect(B);

        // Sends 100_000 bytes and then 3 bytes as two chunks before the closing empty chunk; the
        // name comes from the file name without extension.
        var initialized = await kernel.Initialize(A, "/home/user/models/Events.osa", new byte[100_000], new byte[] { 1, 2, 3 });
        Assert.Equal((FaultType.Ok, "Events"), (initialized.Fault.Type, initialized.ExecutableApplication.Name));
        // The uploaded file must not remain in the temporary directory under its own name.
        Assert.False(System.IO.File.Exists(Path.Combine(ApplicationEnvironment.TemporaryDirectory.FullPath, "Events.osa")));
        await kernel.Backplane.Load();
        await kernel.Backplane.Start();
        // Both clients see the same lifecycle callbacks; Expect passes over other kinds in
        // between.
        foreach (var callbacks in new[] { periodic, plain })
        {
            Assert.Equal("Events.osa", callbacks.Expect(Case.Initializing).Initializing.OsaFileName);
            Assert.Equal("Events", callbacks.Expect(Case.Initialized).Initialized.ExecutableApplication.Name);
            callbacks.Expect(Case.Loaded);
            var file = callbacks.Expect(Case.File).File;
            // The File callback must point at an existing file served over FTP; its text becomes
            // the failure message.
            Assert.True(file.Port > 0 && file.ProtocolType == ProtocolType.Ftp && System.IO.File.Exists(file.FullServerFilePath), file.ToString());
            callbacks.Expect(Case.Started);
        }

        var earlier = periodic.Expect(Case.SimulationTimeInNanoseconds).SimulationTimeInNanoseconds;
        // Periodic time must not decrease; equal values pass.
        Assert.True(periodic.Expect(Case.SimulationTimeInNanoseconds).SimulationTimeInNanoseconds >= earlier);
        await kernel.Backplane.Stop();
        plain.Expect(Case.Stopped);
        Assert.DoesNotContain(plain.All, callback => callback.ResponseCase == Case.SimulationTimeInNanoseconds);
    }

    [Fact]
    public async Task AccessLevelOfOneClientRestrictsTheOthers()
    {
        using var kernel = new Kernel(applicationManager: true);
        using var first = kernel.Connect(A);
        using var second = kernel.Connect(B);
        // Once A holds Control, every changing call from B is refused with
        // AccessRestrictionViolation.
        Assert.Equal(FaultType.Ok, kernel.SetAccessLevel(A, AccessLevelType.Control));

        Assert.All(new[]
        {
            kernel.SetAccessLevel(B, AccessLevelType.Control),
            kernel.Set(B, new SimulationSetting { StepTimeInNanoseconds = 1 }),
            kernel.Set(B, new ApplicationProcessSetting { ApplicationProcess = "p", Name = "n" }),
            (await kernel.Initialize(B, "/home/user/Refused.osa")).Fault.Type,
            kernel.Step(B).Fault.Type,
        }, fault => Assert.Equal(FaultType.AccessRestrictionViolation, fault));

        // A dropping to None frees Control, so B can take it.
        Assert.Equal(FaultType.Ok, kernel.SetAccessLevel(A, AccessLevelType.None));
        Assert.Equal(FaultType.Ok, kernel.SetAccessLevel(B, AccessLevelType.Control));
    }

    [Fact]
    public async Task SettingsReachEngineAndCallbacksAndStepUsesThem()
    {
        using var kernel = new Kernel(applicationManager: true);
        using var callbacks = kernel.Connect(A);
        var stepTime = new SimulationSetting { StepTimeInNanoseconds = 2_000_000 };
        var processSetting = new ApplicationProcessSetting { ApplicationProcess = "Controller", Name = "Gain", Value = "2.5" };

        // An accepted change is echoed to connected clients as SimulationSettingChanged.
        Assert.Equal(FaultType.Ok, kernel.Set(A, stepTime));
        Assert.Equal(stepTime, callbacks.Expect(Case.SimulationSettingChanged).SimulationSettingChanged.SimulationSetting);
        // A real-time factor of 0 is refused as invalid input.
        Assert.Equal(FaultType.InvalidInput, kernel.Set(A, new SimulationSetting { RealTimeFactor = 0 }));
        // The same process setting is refused before initialize and accepted after it.
        Assert.Equal(FaultType.InvalidApplicationSetting, kernel.Set(A, processSetting));

        await kernel.Initialize(A, "/home/user/Settings.osa");
        Assert.Equal(FaultType.Ok, kernel.Set(A, processSetting));
        Assert.Equal(processSetting, callbacks.Expect(Case.ApplicationProcessSettingChanged).ApplicationProcessSettingChanged.ApplicationProcessSetting);
        // A setting without a process is refused even after initialize.
        Assert.Equal(FaultType.InvalidApplicationSetting, kernel.Set(A, new ApplicationProcessSetting { Name = "Gain" }));

        // After initialize alone, Step gives InvalidSimulatorState; it works once loaded.
        Assert.Equal(FaultType.InvalidSimulatorState, kernel.Step(A).Fault.Type);
        await kernel.Backplane.Load();
        var step = kernel.Step(A);
        // Each step adds the 2_000_000 ns set above: 2 ms after the first, 4 ms after the second.
        Assert.Equal((FaultType.Ok, 2_000_000L), (step.Fault.Type, step.SimulationTimeInNanoseconds));
        Assert.Equal(4_000_000, kernel.Step(A).SimulationTimeInNanoseconds);
    }

    [Fact]
    public void ShutdownWithoutForceIsRefusedWhileAnotherClientHoldsALevel()
    {
        using var kernel = new Kernel(applicationManager: true);
        using var callbacks = kernel.Connect(A);
        using var holder = kernel.Connect(B);
        var requests = 0;
        EventHandler onRequest = (sender, e) => Interlocked.Increment(ref requests);
        // The event lives on a process-wide singleton, so the handler is removed in finally.
        KernelDataForwarder.Instance.SimulatorShutdownRequested += onRequest;
        try
        {
            Assert.Equal(FaultType.Ok, kernel.SetAccessLevel(B, AccessLevelType.Control));
            // With B holding Control, an unforced shutdown from C is refused and raises no
            // request; connected clients get an information message naming C instead.
            Assert.Equal((FaultType.AccessRestrictionViolation, 0), (kernel.Shutdown(C, force: false), requests));
            var message = callbacks.Expect(Case.Message, 3, m => m.Message.Text.Contains("requested shutdown")).Message;
            Assert.Equal(("SimulatorKernel", MessageSeverityType.Information), (message.ModuleName, message.Severity));
            Assert.Contains(C.ClientId, message.Text);

            // Force overrides the held level; once B drops to None an unforced shutdown succeeds
            // too, each success raising one request.
            Assert.Equal((FaultType.Ok, 1), (kernel.Shutdown(C, force: true), requests));
            Assert.Equal(FaultType.Ok, kernel.SetAccessLevel(B, AccessLevelType.None));
            Assert.Equal((FaultType.Ok, 2), (kernel.Shutdown(C, force: false), requests));
        }
        finally
        {
            KernelDataForwarder.Instance.SimulatorShutdownRequested -= onRequest;
        }
    }

    [Fact]
    public void MalformedRequestsGiveInvalidArgument()
    {
        using var kernel = new Kernel(applicationManager: false);
        var service = kernel.Service;
        var empty = new Client { ClientId = "" };
        // Each call sends an empty client id, leaves out a required part, or sends a chunk before
        // the metadata, and must fail with status InvalidArgument.
        var calls = new Dictionary<string, Action>
        {
            ["GetInfo"] = () => service.GetInfo(new() { Client = empty }),
            ["Connect"] = () => service.Connect(new() { Client = empty }).ResponseStream.MoveNext().GetAwaiter().GetResult(),
            ["Disconnect"] = () => service.Disconnect(new() { Client = empty }),
            ["Shutdown"] = () => service.Shutdown(new() { Client = empty }),
            ["SetAccessLevel"] = () => service.SetAccessLevel(new() { Client = empty }),
            ["SetSimulationSetting"] = () => kernel.Set(empty, new SimulationSetting { RealTimeFactor = 1 }),
            ["SetApplicationProcessSetting"] = () => kernel.Set(empty, new ApplicationProcessSetting()),
            ["Initialize"] = () => kernel.Initialize(empty, "/home/user/Empty.osa").GetAwaiter().GetResult(),
            ["Step"] = () => service.Step(new() { Client = empty }),
            ["no simulation setting"] = () => service.SetSimulationSetting(new() { Client = A }),
            ["no process setting"] = () => service.SetApplicationProcessSetting(new() { Client = A }),
            ["no metadata first"] = () => kernel.Upload(new() { Bytes = ByteString.CopyFromUtf8("osa") }, new() { Metadata = new() { Client = A, OsaFilePath = "/x.osa" } }).GetAwaiter().GetResult(),
        };

        foreach (var (name, call) in calls)
        {
            var exception = Record.Exception(call);
            // Record.Exception gives null when the call succeeds, which the message reports as no
            // fault.
            Assert.True(exception is RpcException { StatusCode: StatusCode.InvalidArgument }, $"{name}: {exception?.Message ?? "no fault"}");
        }
    }

    private static Client NewClient(string id) =>
        new() { ClientId = id, HostName = "testhost", UserName = "tester" };

    private sealed class Kernel : IDisposable
    {
        private readonly KernelHost host;
        private readonly Channel channel;

        public Kernel(bool applicationManager)
        {
            host = new KernelHost(applicationManager);
            // If Start throws, the host is disposed here, since no Kernel is returned for the
            // caller to dispose.
            try { host.Start(); } catch { host.Dispose(); throw; }
            channel = new Channel("127.0.0.1", host.Port, ChannelCredentials.Insecure);
            Service = new VeosKernelService.VeosKernelServiceClient(channel);
        }

        public VeosKernelService.VeosKernelServiceClient Service { get; }

        // Load, Start and Stop come from the application manager only: tests call the engine.
        public IBackplane Backplane => (IBackplane)host.Kernel.GetType().GetField("backplane", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host.Kernel)!;

        // The client is registered once the ConnectResponse is sent.
        public Callbacks Connect(Client client, bool periodicTime = false)
        {
            // Waiting for ConnectResponse means later calls in the test run against a registered
            // client; the response stays listed in All.
            var callbacks = new Callbacks(Service.Connect(new() { Client = client, ReceivePeriodicSimulationTime = periodicTime }));
            callbacks.Expect(Case.ConnectResponse);
            return callbacks;
        }

        public FaultType Disconnect(Client client) => Service.Disconnect(new() { Client = client }).Fault.Type;

        public FaultType Shutdown(Client client, bool force) => Service.Shutdown(new() { Client = client, Force = force }).Fault.Type;

        public FaultType SetAccessLevel(Client client, AccessLevelType level) => Service.SetAccessLevel(new() { Client = client, AccessLevel = level }).Fault.Type;

        public FaultType Set(Client client, SimulationSetting setting) => Service.SetSimulationSetting(new() { Client = client, SimulationSetting = setting }).Fault.Type;

        public FaultType Set(Client client, ApplicationProcessSetting setting) =>
            Service.SetApplicationProcessSetting(new() { Client = client, ApplicationProcessSetting = setting }).Fault.Type;

        public StepResponse Step(Client client) => Service.Step(new() { Client = client });

        // Metadata, chunks (two bytes if none given), empty chunk.
        public Task<InitializeResponse> Initialize(Client client, string osaFilePath, params byte[][] chunks) =>
            Upload(chunks.DefaultIfEmpty(new byte[] { 5, 10 }).Append(Array.Empty<byte>()).Select(chunk => new InitializeRequest { Bytes = ByteString.CopyFrom(chunk) })
                .Prepend(new() { Metadata = new() { Client = client, OsaFilePath = osaFilePath } }).ToArray());

        /// <summary>
        /// Writes every request and completes the stream; ResponseAsync still yields the server's
        /// reply, or throws its status as MalformedRequestsGiveInvalidArgument relies on.
        /// </summary>
        public async Task<InitializeResponse> Upload(params InitializeRequest[] requests)
        {
            using var call = Service.Initialize();
            try
            {
                foreach (var request in requests)
                    await call.RequestStream.WriteAsync(request);
                await call.RequestStream.CompleteAsync();
            }
            catch (Exception)
            {
                // answered early: the answer tells why
            }

            return await call.ResponseAsync;
        }

        // The channel goes first: after the server it takes 10 s to shut down.
        public void Dispose() { channel.ShutdownAsync().Wait(); host.Dispose(); }
    }

    /// <summary>A client's callbacks: Expect hands each out once, All lists those seen so far.</summary>
    private sealed class Callbacks : IDisposable
    {
        private readonly AsyncServerStreamingCall<ConnectStreamResponse> call;
        /// <summary>
        /// Filled only by the pump task and drained only by Expect.
        /// </summary>
        private readonly BlockingCollection<ConnectStreamResponse> incoming = new();
        /// <summary>
        /// Callbacks already taken from the queue but not yet handed out by Expect.
        /// </summary>
        private readonly List<ConnectStreamResponse> pending = new();

        public Callbacks(AsyncServerStreamingCall<ConnectStreamResponse> call)
        {
            this.call = call;
            // CompleteAdding in finally runs whether the stream ends or fails, so a waiting
            // TryTake returns at once instead of waiting out its timeout.
            Ended = Task.Run(async () =>
            {
                try
                {
                    while (await call.ResponseStream.MoveNext())
                        incoming.Add(call.ResponseStream.Current);
                }
                finally
                {
                    incoming.CompleteAdding();
                }
            });
        }

        public Task Ended { get; }

        public List<ConnectStreamResponse> All { get; } = new();

        /// <summary>
        /// One deadline covers all takes: with 3 s allowed and 1200 ms spent, the next take waits
        /// 1800 ms, never less than 0. Each callback is returned at most once.
        /// </summary>
        public ConnectStreamResponse Expect(Case kind, double seconds = 3, Func<ConnectStreamResponse, bool> match = null)
        {
            bool Fits(ConnectStreamResponse callback) => callback.ResponseCase == kind && (match == null || match(callback));
            var clock = Stopwatch.StartNew();
            while (!pending.Any(Fits))
            {
                // A failed take means the deadline passed or the stream ended; the message lists
                // every callback seen so far.
                if (!incoming.TryTake(out var next, (int)Math.Max(0, seconds * 1000 - clock.ElapsedMilliseconds)))
                    throw new XunitException($"No {kind} in {seconds} s, only {string.Join(", ", All.Select(c => c.ResponseCase))}");
                All.Add(next);
                pending.Add(next);
            }

            var found = pending.First(Fits);
            pending.Remove(found);
            return found;
        }

        /// <summary>
        /// Releases the gRPC call; the pump task is not awaited.
        /// </summary>
        public void Dispose() => call.Dispose();
    }
}
