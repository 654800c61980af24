/*
 * Tests kernel startup end to end. The first test starts a KernelHost, calls GetInfo over an
 * insecure gRPC channel on the host's port, and checks the host name and the entry assembly's
 * version; after disposal it checks the log for "Startup completed". The other two tests start a
 * SmartServicesAccessor that runs only the message manager, so its process alone decides what
 * happens. ReplacedService swaps that process's file in KernelHost.BinDirectory for a shell script
 * and restores it on Dispose. These tests share the UserSettings.Instance singleton and the
 * KernelDataForwarder.Instance event.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Grpc.Core;
using torneTec.Veos.Components.SimulatorKernel.Exceptions;
using torneTec.Veos.Components.SimulatorKernel.Internal;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore;
using Xunit;

namespace SimulatorKernel.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartedKernelAnswersGetInfoAndShutsDown()
        {
            // The value Start returns is used both for the port and for disposal, so one object
            // owns the running kernel.
            var host = new KernelHost().Start();
            var channel = new Channel("127.0.0.1", host.Port, ChannelCredentials.Insecure);
            try
            {
                var response = new VeosKernelService.VeosKernelServiceClient(channel).GetInfo(new GetInfoRequest { Client = new Client { ClientId = "test" } });

                Assert.Equal(FaultType.Ok, response.Fault.Type);
                Assert.Equal(Dns.GetHostName(), response.VeosKernelInfo.HostName);
                Assert.Equal(System.Reflection.Assembly.GetEntryAssembly()!.GetName().Version!.ToString(), response.VeosKernelInfo.Version);
            }
            finally
            {
                // The channel is closed before the host goes away, and both steps run in finally,
                // so a failed assertion still releases the port.
                channel.ShutdownAsync().Wait();
                host.Dispose();
            }

            // The log is read only after disposal, from
            // LocalApplicationData/tornetec/veos/veoskernel.log.
            Assert.Contains("Startup completed", System.IO.File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "tornetec", "veos", "veoskernel.log")));
        }

        [Fact]
        public void OnlyAServiceThatExitsByItselfRequestsShutdown()
        {
            using var host = new KernelHost();
            using var requested = new ManualResetEventSlim();
            // The handler is kept in a variable so the exact same delegate can be unsubscribed in
            // finally.
            EventHandler onRequest = (sender, e) => requested.Set();
            KernelDataForwarder.Instance.SimulatorShutdownRequested += onRequest;
            try
            {
                // With the bin file unchanged, a full start and dispose must raise no shutdown
                // request within 2 s.
                StartOnlyMessageManager().Dispose();
                Assert.False(requested.Wait(TimeSpan.FromSeconds(2)));

                using var service = new ReplacedService("echo started; sleep 1");
                using var accessor = StartOnlyMessageManager();

                // The script prints once and exits after one second, so the request is expected
                // well inside the 10 s wait.
                Assert.True(requested.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                KernelDataForwarder.Instance.SimulatorShutdownRequested -= onRequest;
            }
        }

        [Fact]
        public void ServiceThatNeverPrintsFailsStartup()
        {
            using var host = new KernelHost();
            using var service = new ReplacedService("exit 3");

            // Startup throws before the accessor is returned, so Dispose is never reached here.
            var exception = Assert.Throws<SimulatorKernelException>(() => StartOnlyMessageManager().Dispose());

            Assert.Contains("DsHcnMessageManagerSP", exception.Message);
        }

        private static SmartServicesAccessor StartOnlyMessageManager()
        {
            // Every service except the message manager is switched off, so only the replaced file
            // is launched.
            UserSettings.Instance.DisableMsgMan = false;
            UserSettings.Instance.DisableHim = UserSettings.Instance.DisableDsDaq = UserSettings.Instance.DisableMotMan = true;
            UserSettings.Instance.DisableBam = UserSettings.Instance.DisableRtt = UserSettings.Instance.DisableAppMan = true;
            var accessor = new SmartServicesAccessor();
            accessor.Startup();
            return accessor;
        }

        /// <summary>
        /// Puts a script of the test's in place of the message manager stand-in in the bin folder.
        /// </summary>
        private sealed class ReplacedService : IDisposable
        {
            private readonly string path = Path.Combine(KernelHost.BinDirectory, "DsHcnMessageManagerSP");
            private readonly string original;

            public ReplacedService(string script)
            {
                // The current content is kept so Dispose can write it back unchanged.
                original = System.IO.File.ReadAllText(path);
                // The shebang makes the file run under /bin/sh with the given script as its body.
                System.IO.File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
            }

            public void Dispose() => System.IO.File.WriteAllText(path, original);
        }
    }
}
