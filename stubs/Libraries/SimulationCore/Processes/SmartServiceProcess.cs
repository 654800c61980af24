// Stand-in for the outside library torneTec.Veos.Libraries.SimulationCore (processes); not the real product.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using torneTec.Veos.Libraries.VeosCore.Logging;

namespace torneTec.Veos.Libraries.SimulationCore.Processes
{
    public interface ISimulatorProcess : IDisposable
    {
        event EventHandler<ProcessExitedEventArgs> Exited;
        string ProcessName { get; }
        IntPtr Handle { get; } // on Linux the process id, which IProcessJob.AddProcess takes
        bool Start(TimeSpan timeout);
        void Stop(TimeSpan timeout);
    }

    public class ProcessExitedEventArgs(int exitCode, string dumpFilePath) : EventArgs
    {
        public int ExitCode { get; } = exitCode;
        public string DumpFilePath { get; } = dumpFilePath;
    }

    /// <summary>A program whose stdout is read (first line = started, then logged) and whose stdin is inherited.</summary>
    internal sealed class SmartServiceProcess : ISimulatorProcess
    {
        private readonly Process process;
        private readonly TaskCompletionSource<bool> firstLine = new TaskCompletionSource<bool>();

        public SmartServiceProcess(string path, string name)
        {
            ProcessName = name;
            process = new Process
            {
                StartInfo = new ProcessStartInfo(path) { UseShellExecute = false, RedirectStandardOutput = true },
                EnableRaisingEvents = true
            };
            process.OutputDataReceived += OnOutputDataReceived;
            process.Exited += OnExited;
        }

        public event EventHandler<ProcessExitedEventArgs> Exited;
        public string ProcessName { get; }
        public IntPtr Handle => new IntPtr(process.Id);

        /// <summary>True once the program printed its first line; false on timeout or when its output ended first.</summary>
        public bool Start(TimeSpan timeout)
        {
            process.Start();
            process.BeginOutputReadLine();
            return firstLine.Task.Wait(timeout) && firstLine.Task.Result;
        }

        /// <summary>Kills the program with its children and waits up to the timeout for the end.</summary>
        public void Stop(TimeSpan timeout) => ProcessJob.Kill(process, timeout);

        public void Dispose() => process.Dispose();

        private void OnOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            firstLine.TrySetResult(e.Data != null);
            if (e.Data != null)
            {
                LogFile.Default.Info(ProcessName, e.Data);
            }
        }

        private void OnExited(object sender, EventArgs e) =>
            Exited?.Invoke(this, new ProcessExitedEventArgs(process.ExitCode, Path.Combine(ProcessUtilities.CurrentDumpDirectoryPath, ProcessName)));
    }
}
