/*
 * Manages a set of helper service processes. The constructor picks which to create from user
 * settings and the platform, then kills leftover processes by name. Startup launches them in list
 * order and adds each to one process job, and Dispose stops them in reverse order. Any exit before
 * Dispose pushes that process's dump file, and the first such exit also submits an error and
 * requests a simulator shutdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using torneTec.Veos.Components.SimulatorKernel.Exceptions;
using torneTec.Veos.Components.SimulatorKernel.Properties;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Messages;
using torneTec.Veos.Libraries.SimulationCore.Processes;
using torneTec.Veos.Libraries.VeosCore.FileSystem;
using torneTec.Veos.Libraries.VeosCore.Logging;
using torneTec.Veos.Libraries.VeosCore.MessageHandling;

namespace torneTec.Veos.Components.SimulatorKernel.Internal
{
    internal sealed class SmartServicesAccessor : IDisposable
    {
        #region Fields

        private readonly IDirectoryAccess binDirectory;
        /// <summary>
        /// Guarded by lockOnExited, so the error and the shutdown request happen once even when
        /// several processes exit together.
        /// </summary>
        private bool isSmartServiceCrashed;
        private readonly object lockOnExited = new object();
        /// <summary>
        /// Every successfully started process is added to this job. Dispose releases it only after
        /// all processes are stopped.
        /// </summary>
        private readonly IProcessJob processJob = SimulatorProcessFactory.Instance.CreateJob();
        private readonly List<ProcessInfo> processes = new List<ProcessInfo>();

        #endregion

        #region Methods

        public SmartServicesAccessor()
        {
            this.binDirectory = SimulatorKernelComponent.ApplicationCoreServices.ApplicationEnvironment.ApplicationRootDirectory.X64BinaryFilesFolder;

            // Decides both which executable names are used and whether the port mapper is
            // included; the port mapper is added only on Windows.
            bool forWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

            if (!UserSettings.Instance.DisablePMap && forWindows)
            {
                this.AddPortMapper();
            }

            if (!UserSettings.Instance.DisableMsgMan)
            {
                this.AddMessageManager(forWindows);
            }

            if (!UserSettings.Instance.DisableHim)
            {
                this.AddHostInterfaceManager(forWindows);
            }

            if (!UserSettings.Instance.DisableDsDaq)
            {
                this.AddDaqManager(forWindows);
            }

            if (!UserSettings.Instance.DisableMotMan)
            {
                this.AddMotionManager(forWindows);
            }

            if (!UserSettings.Instance.DisableBam)
            {
                this.AddBusManager(forWindows);
            }

            if (!UserSettings.Instance.DisableRtt)
            {
                this.AddRealTimeTesting(forWindows);
            }

            if (!UserSettings.Instance.DisableAppMan)
            {
                this.AddApplicationManager();
            }

            // Kills stale instances before anything starts. Off Windows, the killed name can
            // differ from the launched one; for example, the message manager launches
            // "DsHcnMessageManagerSP" but kills "MsgMan_RpcSrv".
            KillAll(processes.Select(processInfo => processInfo.ProcessNameToKill).ToArray());
        }

        public void Startup()
        {
            // Starts processes in the order they were added. A failed start throws, so later
            // processes are not started, while earlier ones keep running until Dispose.
            this.processes.ForEach(processInfo =>
            {
                Start(processInfo.Process);
            });
        }

        public void Dispose()
        {
            // want to shut down in the reverse order
            foreach (ProcessInfo processInfo in this.processes.Reverse<ProcessInfo>())
            {
                // Each process gets one second to stop, so Dispose can take about one second per
                // service, e.g. eight services about eight seconds. A stop asked for here is no crash.
                processInfo.Process.Exited -= this.OnExited;
                processInfo.Process.Stop(TimeSpan.FromSeconds(1.0));
                // Disposed right after its one-second stop attempt, still inside the reverse-order
                // loop.
                processInfo.Process.Dispose();
            }

            // Released last, after every process has been stopped and disposed.
            this.processJob.Dispose();
        }

        private static void KillAll(string[] processesToKill)
        {
            SimulatorProcessFactory.Instance.KillAll(processesToKill);
        }

        private void AddPortMapper()
        {
            this.processes.Add(this.Create("VeosPortMapper", "VeosPortMapper"));
        }

        private void AddMessageManager(bool forWindows)
        {
            // On Windows, the launched name and the killed name are the same string.
            var processName = forWindows ? "VeosMessageManager" : "DsHcnMessageManagerSP";
            var processNameToKill = forWindows ? processName : "MsgMan_RpcSrv";
            this.processes.Add(this.Create(processName, processNameToKill));
        }

        private void AddHostInterfaceManager(bool forWindows)
        {
            var processName = forWindows ? "VeosHostInterfaceManager" : "DsHostInterfaceManagerSP";
            var processNameToKill = forWindows ? processName : "Him_RpcSrv";
            this.processes.Add(this.Create(processName, processNameToKill));
        }

        private void AddDaqManager(bool forWindows)
        {
            var processName = forWindows ? "VeosDaqManager" : "DsDaqManagerSP";
            var processNameToKill = forWindows ? processName : "DaqMan_BG";
            this.processes.Add(this.Create(processName, processNameToKill));
        }

        private void AddMotionManager(bool forWindows)
        {
            var processName = forWindows ? "VeosMotionManager" : "DsMotionManagerSP";
            var processNameToKill = forWindows ? processName : "MotionMan_RpcSr";
            this.processes.Add(this.Create(processName, processNameToKill));
        }

        private void AddBusManager(bool forWindows)
        {
            var processName = forWindows ? "VeosBusAccessManager" : "DsBusAccessManagerSP";
            var processNameToKill = forWindows ? processName : "BAM_FIFOSrv";
            this.processes.Add(this.Create(processName, processNameToKill));
        }

        private void AddRealTimeTesting(bool forWindows)
        {
            var processName = forWindows ? "VeosRealTimeTesting" : "DsRealTimeTestingSP";
            var processNameToKill = forWindows ? processName : "Rtt_RpcSrv";
            this.processes.Add(this.Create(processName, processNameToKill));
        }

        private void AddApplicationManager()
        {
            this.processes.Add(this.Create("VeosApplicationManager", "VeosApplicationManager"));
        }

        private void Start(ISimulatorProcess process)
        {
            // Waits up to 30 seconds. On failure, the process name is logged and a
            // SimulatorKernelException is thrown.
            if (!process.Start(TimeSpan.FromSeconds(30)))
            {
                string exceptionMessage = string.Format(Resources.CouldNotStartProcess, process.ProcessName);
                LogFile.Default.Error(exceptionMessage);
                throw new SimulatorKernelException(exceptionMessage);
            }

            // Only processes that started successfully join the job.
            this.processJob.AddProcess(process.Handle);
        }

        private ProcessInfo Create(string processName, string processNameToKill)
        {
            // Every helper executable is looked up in the x64 binary folder stored by the
            // constructor.
            var process = SimulatorProcessFactory.Instance.CreateSmartServiceProcess(this.binDirectory, processName);
            // Any exit before Dispose stops the process raises OnExited.
            process.Exited += this.OnExited;

            return new ProcessInfo()
            {
                Process = process,
                ProcessNameToKill = processNameToKill
            };
        }

        private void OnExited(object sender, ProcessExitedEventArgs e)
        {
            lock (lockOnExited)
            {
                // Exited handlers are attached only in Create, so the sender is always one of this
                // class's processes.
                ISimulatorProcess process = (ISimulatorProcess)sender;

                // A dump file is pushed for every exit, including those after the first.
                KernelDataForwarder.Instance.PushDumpFile(process.ProcessName, e.DumpFilePath, e.ExitCode, true);

                // Only the first exit submits the error and requests a shutdown; later ones only
                // push their dumps.
                if (!this.isSmartServiceCrashed)
                {
                    this.isSmartServiceCrashed = true;
                    new ErrorMessage(Resources.LogShutDownRequestedSmartServiceCrashed).Submit();
                    KernelDataForwarder.Instance.RequestSimulatorShutdown();
                }
            }
        }

        #region Nested type: ProcessInfo

        /// <summary>
        /// Pairs a process with the name used when killing leftover instances.
        /// </summary>
        private struct ProcessInfo
        {
            public ISimulatorProcess Process;
            public string ProcessNameToKill;
        }

        #endregion

        #endregion
    }
}
