// Stand-in for the outside library torneTec.Veos.Libraries.SimulationCore (processes); not the real product.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using torneTec.Veos.Libraries.VeosCore.FileSystem;

namespace torneTec.Veos.Libraries.SimulationCore.Processes
{
    public static class ProcessUtilities
    {
        public static int CurrentProcessId => Environment.ProcessId;

        public static string CurrentProcessName { get; } = Process.GetCurrentProcess().ProcessName;

        /// <summary>Where crash dumps belong: temp/veos/dumps.</summary>
        public static string CurrentDumpDirectoryPath => Path.Combine(Path.GetTempPath(), "veos", "dumps");
    }

    public sealed class SimulatorProcessFactory
    {
        public static SimulatorProcessFactory Instance { get; } = new SimulatorProcessFactory();

        public IProcessJob CreateJob() => new ProcessJob();

        /// <summary>Kills every running process with one of the names, with its children.</summary>
        public void KillAll(string[] processNames)
        {
            foreach (var process in processNames.SelectMany(Process.GetProcessesByName))
            {
                using (process)
                {
                    ProcessJob.Kill(process, TimeSpan.FromSeconds(5));
                }
            }
        }

        /// <summary>Runs the program <paramref name="name"/> of the bin folder.</summary>
        public ISimulatorProcess CreateSmartServiceProcess(IDirectoryAccess binDirectory, string name) =>
            new SmartServiceProcess(Path.Combine(binDirectory.FullPath, name), name);
    }

    /// <summary>Processes that must not outlive the job: still-running ones are killed on Dispose.</summary>
    public interface IProcessJob : IDisposable
    {
        /// <summary>Takes ISimulatorProcess.Handle (on Linux the process id).</summary>
        void AddProcess(IntPtr handle);
    }

    internal sealed class ProcessJob : IProcessJob
    {
        private readonly List<int> processIds = new List<int>();

        public void AddProcess(IntPtr handle)
        {
            lock (processIds)
            {
                processIds.Add(handle.ToInt32());
            }
        }

        public void Dispose()
        {
            lock (processIds)
            {
                foreach (var processId in processIds)
                {
                    try
                    {
                        using var process = Process.GetProcessById(processId);
                        Kill(process, TimeSpan.FromSeconds(5));
                    }
                    catch (ArgumentException)
                    {
                        // already ended
                    }
                }

                processIds.Clear();
            }
        }

        /// <summary>Kills the process with its children and waits up to the timeout for its end.</summary>
        internal static void Kill(Process process, TimeSpan timeout)
        {
            try
            {
                process.Kill(true);
                process.WaitForExit(timeout);
            }
            catch (InvalidOperationException)
            {
                // not started or already ended
            }
        }
    }
}
