// Stand-in for the outside library torneTec.Veos.Components.ApplicationCoreServices (application environment); not the real product.
using System;
using System.IO;
using System.Reflection;
using torneTec.Common.Configuration;
using torneTec.Veos.Components.ApplicationCoreServices;
using torneTec.Veos.Components.ComponentFoundation.Attributes;
using torneTec.Veos.Components.ComponentFoundation.Base;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.VeosCore.FileSystem;

namespace torneTec.Veos.Components
{
    public interface IApplicationCoreServices
    {
        IApplicationEnvironment ApplicationEnvironment { get; }
        IApplicationInformation ApplicationInformation { get; }
        IApplicationServices ApplicationServices { get; }
    }
}

namespace torneTec.Veos.Components.ApplicationCoreServices
{
    public interface IApplicationEnvironment
    {
        IDirectoryAccess UserSettingsDirectory { get; }
        IApplicationRootDirectory ApplicationRootDirectory { get; }
    }

    public interface IApplicationRootDirectory : IDirectoryAccess
    {
        IDirectoryAccess X64BinaryFilesFolder { get; }
        IDirectoryAccess MessagesFolder { get; }
    }

    public interface IApplicationInformation
    {
        Version ApplicationVersion { get; }
    }

    public interface IApplicationServices
    {
        T GetExternalAccessorInstance<T>() where T : class;
    }

    /// <summary>Provides IApplicationCoreServices; sets up the user settings folder and store on connecting.</summary>
    [MultiPortProvider(typeof(IApplicationCoreServices))]
    public class ApplicationCoreServicesComponent : ComponentBase
    {
        private ApplicationCoreServicesPart part;

        protected override void CreateParts() => part = CreateIncludedComponentPart<ApplicationCoreServicesPart>();

        protected override void ConnectRequiredInternal() => part.Open();
    }

    /// <summary>Root = bin = the running program's folder; user settings in LocalApplicationData/tornetec/veos.</summary>
    internal sealed class ApplicationCoreServicesPart : IApplicationCoreServices, IApplicationEnvironment, IApplicationRootDirectory,
        IApplicationInformation, IApplicationServices, IEnvironmentAccessor2
    {
        private SettingsFile settings;

        public IApplicationEnvironment ApplicationEnvironment => this;
        public IApplicationInformation ApplicationInformation => this;
        public IApplicationServices ApplicationServices => this;
        public IApplicationRootDirectory ApplicationRootDirectory => this;
        public IDirectoryAccess X64BinaryFilesFolder => this;
        public string FullPath { get; } = Path.GetFullPath(AppContext.BaseDirectory);
        public IDirectoryAccess MessagesFolder { get; } = new DirectoryAccess(Path.Combine(AppContext.BaseDirectory, "messages"));
        public IDirectoryAccess UserSettingsDirectory { get; } = new DirectoryAccess(Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.DoNotVerify), "tornetec", "veos"));
        public Version ApplicationVersion => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        public IReadSettings ReadSettings => settings;
        public IWriteSettings WriteSettings => settings;

        public void Open()
        {
            DirectoryHelper.CreateIfNotExists(UserSettingsDirectory, true, false);
            settings = new SettingsFile(Path.Combine(UserSettingsDirectory.FullPath, "usersettings.ini"));
        }

        public T GetExternalAccessorInstance<T>() where T : class => typeof(T) == typeof(IEnvironmentAccessor2) && settings != null
            ? (T)(object)this : throw new NotSupportedException($"No external accessor {typeof(T).Name} available.");
    }
}

namespace torneTec.Veos.Components.ApplicationCoreServices.Environment
{
    public interface ITemporaryDirectoryAccess : IDirectoryAccess
    {
    }

    public static class ApplicationEnvironment
    {
        /// <summary>The folder veos in the system's temporary folder, created on first use.</summary>
        public static ITemporaryDirectoryAccess TemporaryDirectory { get; } = new TemporaryDirectoryAccess(Path.Combine(Path.GetTempPath(), "veos"));

        private sealed class TemporaryDirectoryAccess : DirectoryAccess, ITemporaryDirectoryAccess
        {
            public TemporaryDirectoryAccess(string path) : base(path) => Directory.CreateDirectory(FullPath);
        }
    }
}
