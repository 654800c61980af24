// Stand-in for the outside library torneTec.Veos.Libraries.SimulationCore (native layer); not the real product.
using System;
using System.IO;
using torneTec.Veos.Libraries.SimulationCore.Interprocess;

namespace torneTec.Veos.Libraries.SimulationCore
{
    public static class SimulationCoreNative
    {
        private static readonly Lazy<DirectoryInfo> SharedMemoryDirectory =
            new Lazy<DirectoryInfo>(() => Directory.CreateDirectory(SharedMemory.DirectoryPath));

        /// <summary>Makes sure the shared memory folder exists (once).</summary>
        public static void Initialize() => _ = SharedMemoryDirectory.Value;
    }
}
