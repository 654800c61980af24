/*
 * Disables the application manager and every smart service through environment variables unless
 * asked for, passes a free loopback port through VEOS_SIMULATOR_PORT, deletes the config file,
 * then builds the kernel with Program.CreateKernel. Start and Dispose call Startup and Shutdown.
 * Environment variables belong to the whole process, so tests run one at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using torneTec.Veos.Components;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimulatorKernel.Tests
{
    /// <summary>
    /// Starts the kernel the way Program does, on a free port and without a config file in the way;
    /// the smart services and the application manager run only where a test asks for them.
    /// </summary>
    internal sealed class KernelHost : IDisposable
    {
        public static readonly string[] SmartServiceVariables = { "MSGMAN", "HIM", "DSDAQ", "MOTMAN", "BAM", "RTT" };

        public KernelHost(bool applicationManager = false, bool smartServices = false)
        {
            // Setting null removes the variable, so a host that asks for the application manager
            // also clears a flag an earlier host left behind.
            Environment.SetEnvironmentVariable("VEOS_DISABLE_APPMAN", applicationManager ? null : "1");
            foreach (var name in SmartServiceVariables)
            {
                Environment.SetEnvironmentVariable("VEOS_DISABLE_" + name, smartServices ? null : "1");
            }

            Port = FreePort();
            Environment.SetEnvironmentVariable("VEOS_SIMULATOR_PORT", Port.ToString());
            System.IO.File.Delete(ConfigFilePath);
            Kernel = Program.CreateKernel();
        }

        public static string ConfigFilePath => Path.Combine("/opt/tornetec/share/veos/config", Assembly.GetEntryAssembly()!.GetName().Version!.ToString(2) + ".config");

        public static string BinDirectory => AppContext.BaseDirectory;

        public ISimulatorKernel Kernel { get; }

        public int Port { get; }

        public KernelHost Start()
        {
            Kernel.Startup();
            return this;
        }

        public void Dispose() => Kernel.Shutdown();

        public static int FreePort()
        {
            // Port 0 makes the system pick a free port; stopping the listener releases it for the
            // kernel.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
