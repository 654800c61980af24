// Stand-in for the outside library torneTec.Veos.Libraries.SimulationCore (interprocess); not the real product.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace torneTec.Veos.Libraries.SimulationCore.Interprocess
{
    public enum MemoryAccess { Read, ReadWrite }

    /// <summary>Named memory shared between processes: a memory-mapped file in /dev/shm.</summary>
    public sealed class SharedMemory : IDisposable
    {
        internal const string DirectoryPath = "/dev/shm";

        private readonly MemoryMappedFile file;
        private readonly MemoryMappedViewAccessor view;

        private SharedMemory(MemoryMappedFile file, MemoryMappedViewAccessor view)
        {
            this.file = file;
            this.view = view;
        }

        /// <summary>Opens the named memory, creating it with the given size when missing.</summary>
        public static SharedMemory CreateOrOpen(string name, int size, MemoryAccess access)
        {
            var stream = new FileStream(Path.Combine(DirectoryPath, name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            if (stream.Length < size)
            {
                stream.SetLength(size);
            }

            var mapAccess = access == MemoryAccess.Read ? MemoryMappedFileAccess.Read : MemoryMappedFileAccess.ReadWrite;
            var file = MemoryMappedFile.CreateFromFile(stream, null, 0, mapAccess, HandleInheritability.None, false);
            return new SharedMemory(file, file.CreateViewAccessor(0, size, mapAccess));
        }

        public T DeserializeUnmanagedData<T>(int offset) where T : unmanaged
        {
            view.Read(offset, out T value);
            return value;
        }

        public void SerializeUnmanagedData<T>(int offset, T value) where T : unmanaged
        {
            view.Write(offset, ref value);
            view.Flush();
        }

        public void Dispose()
        {
            view.Dispose();
            file.Dispose();
        }
    }
}
