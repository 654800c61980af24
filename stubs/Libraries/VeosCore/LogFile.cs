// Stand-in for the outside library torneTec.Veos.Libraries.VeosCore (logging); not the real product.
using System;
using System.IO;

namespace torneTec.Veos.Libraries.VeosCore.Logging
{
    /// <summary>A thread-safe log file: one timestamped line per entry (none before Start), moved to "*.1" at maxBytes.</summary>
    public class LogFile(long maxBytes)
    {
        private readonly object sync = new object();
        private StreamWriter writer;
        private string path;

        public static LogFile Default { get; } = new LogFile(32L * 1024 * 1024);

        public bool ShowInConsole { get; set; }

        public void Start(string path, bool append)
        {
            lock (sync)
            {
                writer?.Dispose();
                this.path = path;
                writer = Open(append ? FileMode.Append : FileMode.Create);
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                writer?.Dispose();
                writer = null;
            }
        }

        public void Trace(string text) => Write("Trace", null, text);
        public void Trace(string module, string text) => Write("Trace", module, text);
        public void Info(string text) => Write("Info", null, text);
        public void Info(string module, string text) => Write("Info", module, text);
        public void Warning(string text) => Write("Warning", null, text);
        public void Warning(string module, string text) => Write("Warning", module, text);
        public void Error(string text) => Write("Error", null, text);
        public void Error(string module, string text) => Write("Error", module, text);

        private StreamWriter Open(FileMode mode) =>
            new StreamWriter(new FileStream(path, mode, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };

        private void Write(string level, string module, string text)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {(module == null ? "" : module + ": ")}{text}";
            lock (sync)
            {
                if (writer == null)
                {
                    return;
                }
                if (writer.BaseStream.Length + line.Length > maxBytes)
                {
                    writer.Dispose();
                    System.IO.File.Move(path, path + ".1", true);
                    writer = Open(FileMode.Create);
                }
                writer.WriteLine(line);
                if (ShowInConsole)
                {
                    Console.WriteLine(line);
                }
            }
        }
    }
}
