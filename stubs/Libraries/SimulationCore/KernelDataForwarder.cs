// Stand-in for the outside library torneTec.Veos.Libraries.SimulationCore (kernel data forwarding); not the real product.
using System;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.VeosCore.Logging;

namespace torneTec.Veos.Libraries.SimulationCore
{
    /// <summary>Passes requests and notices between the simulation engine and the kernel process.</summary>
    public sealed class KernelDataForwarder
    {
        public static KernelDataForwarder Instance { get; } = new KernelDataForwarder();
        public event EventHandler SimulatorShutdownRequested;
        public event EventHandler<PhysicalFilePathEventArgs> PhysicalFilePathRequested;
        public event EventHandler<LogFileEventArgs> LogFileCreated;

        public void RequestSimulatorShutdown() => SimulatorShutdownRequested?.Invoke(this, EventArgs.Empty);

        public void PushDumpFile(string processName, string dumpFilePath, int exitCode, bool crashed)
        {
            var dump = System.IO.File.Exists(dumpFilePath) ? dumpFilePath : "none";
            LogFile.Default.Warning(processName, $"Exited with code {exitCode}{(crashed ? " (crashed)" : string.Empty)}, dump file: {dump}");
        }

        /// <summary>Asks the handlers for the physical path of a file; null when none answered.</summary>
        public string RequestPhysicalFilePath(string applicationId, FileType fileType, string targetFileName)
        {
            var args = new PhysicalFilePathEventArgs(applicationId, fileType, targetFileName);
            PhysicalFilePathRequested?.Invoke(this, args);
            return args.Result;
        }

        public void OnLogFileCreated(string logFilePath) => LogFileCreated?.Invoke(this, new LogFileEventArgs(logFilePath));
    }

    public class PhysicalFilePathEventArgs(string applicationId, FileType fileType, string targetFileName) : EventArgs
    {
        public string ApplicationId { get; } = applicationId;
        public FileType FileType { get; } = fileType;
        public string TargetFileName { get; } = targetFileName;
        public string Result { get; private set; }

        public void SetResult(string path) => Result = path;
    }

    public class LogFileEventArgs(string logFilePath) : EventArgs
    {
        public string LogFilePath { get; } = logFilePath;
    }
}
