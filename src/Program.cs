/*
 * Runs the simulator kernel from the command line in one of two modes. With "--remote-access
 * on|off" it makes only a minimal startup, sets the remote-access flag, prints the value read back
 * and exits with 0, without calling Startup or Shutdown. With no arguments it prints every state
 * and client change, starts the kernel and blocks until KernelDataForwarder reports a simulator
 * shutdown request or Ctrl+C is pressed, then shuts the kernel down. Any other arguments exit with
 * 1. CreateKernel adds three components to one container, creates all their parts, connects them
 * and returns the ISimulatorKernel port.
 */
using System;
using System.Linq;
using System.Threading;
using torneTec.Veos.Components.ApplicationCoreServices;
using torneTec.Veos.Components.BackplaneManager;
using torneTec.Veos.Components.ComponentFoundation.Base;
using torneTec.Veos.Libraries.SimulationCore;

namespace torneTec.Veos.Components
{
    /// <summary>
    /// Hosts the simulator kernel component until a shutdown is requested.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // A lone "--remote-access", or "--remote-access yes", fails this check just as unknown
            // arguments do.
            if (args.Length != 0 && (args.Length != 2 || args[0] != "--remote-access" || (args[1] != "on" && args[1] != "off")))
            {
                Console.Error.WriteLine("Usage: veoskernel [--remote-access on|off]");
                return 1;
            }

            var kernel = CreateKernel();
            if (args.Length == 2)
            {
                kernel.MinimalStartup();
                kernel.RemoteAccessEnabled = args[1] == "on";
                Console.WriteLine($"RemoteAccessEnabled: {kernel.RemoteAccessEnabled}");
                return 0;
            }

            kernel.StateChanged += (sender, e) => Console.WriteLine($"State: {e.State} (abort {(e.EnableAbort ? "enabled" : "disabled")})");
            kernel.ClientsChanged += (sender, e) => Console.WriteLine("Clients:" + string.Concat(e.Clients.Select(client => Environment.NewLine + "  " + client)));

            using var shutdownRequested = new ManualResetEventSlim();
            KernelDataForwarder.Instance.SimulatorShutdownRequested += (sender, e) => shutdownRequested.Set();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps the process alive, so Main resumes after Wait and the finally
                // block still runs Shutdown.
                e.Cancel = true;
                kernel.Abort();
                shutdownRequested.Set();
            };

            try
            {
                kernel.Startup();
                shutdownRequested.Wait();
            }
            finally
            {
                // Also runs when Startup throws.
                kernel.Shutdown();
            }

            return 0;
        }

        /// <summary>
        /// Joins the kernel component with the components it consumes and returns its port.
        /// </summary>
        internal static ISimulatorKernel CreateKernel()
        {
            var container = new ComponentContainer();
            container.Add(new ApplicationCoreServicesComponent());
            container.Add(new BackplaneManagerComponent());
            container.Add(new SimulatorKernelComponent());
            container.CreateParts();
            container.Connect();
            return container.GetProvidedComponentPart<ISimulatorKernel>();
        }
    }
}
