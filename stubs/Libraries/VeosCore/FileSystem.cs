// Stand-in for the outside library torneTec.Veos.Libraries.VeosCore (file system); not the real product.
using System.IO;

namespace torneTec.Veos.Libraries.VeosCore.FileSystem
{
    public interface IDirectoryAccess
    {
        string FullPath { get; }
    }

    public class DirectoryAccess(string path) : IDirectoryAccess
    {
        public string FullPath { get; } = Path.GetFullPath(path);
    }

    public static class DirectoryHelper
    {
        /// <summary>Creates a missing directory: with its missing parents if <paramref name="recursive"/>, else only
        /// below an existing parent. <paramref name="clearExisting"/> empties a directory that exists.</summary>
        public static void CreateIfNotExists(IDirectoryAccess directory, bool recursive, bool clearExisting)
        {
            var info = new DirectoryInfo(directory.FullPath);
            if (!info.Exists)
            {
                if (!recursive && info.Parent?.Exists == false)
                {
                    throw new DirectoryNotFoundException($"Parent of {info.FullName} does not exist.");
                }
                info.Create();
            }
            else if (clearExisting)
            {
                foreach (var entry in info.EnumerateFileSystemInfos())
                {
                    if (entry is DirectoryInfo d) d.Delete(true); else entry.Delete();
                }
            }
        }
    }
}
