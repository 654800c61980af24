/*
 * Runs the simulator kernel's lifecycle. MinimalStartup prepares the native simulation core, user
 * settings and config file. Startup builds on it: it sets up messages, logging, client info and
 * the FTP server, then creates the backplane, event dispatcher, helper service processes,
 * application manager client and both service endpoints, in an order where each object receives
 * earlier ones as arguments. Callbacks handed to those objects send state changes, client lists,
 * stream callbacks and shutdown requests back into this part's events and server. Shutdown
 * disposes everything through null-conditional calls and releases the Windows timer resolution
 * that Initialize requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using torneTec.Veos.Components.BackplaneManager;
using torneTec.Veos.Components.ComponentFoundation.Exceptions;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.VeosCore.FileSystem;
using torneTec.Veos.Libraries.SimulationCore.Messages;
using torneTec.Veos.Libraries.VeosCore.MessageHandling;
using torneTec.Veos.Libraries.VeosCore.Logging;
using torneTec.Veos.Libraries.SimulationCore.Processes;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Components.SimulatorKernel.Internal.Services;
using System.Net.Sockets;
using torneTec.Veos.Components.SimulatorKernel.Properties;
using torneTec.Veos.Components.SimulatorKernel.Internal.Config;
using torneTec.Common.Configuration;
using System.Net;
using System.Runtime.InteropServices;

namespace torneTec.Veos.Components.SimulatorKernel.Internal
{
    /// <summary>
    /// Represents the part for the simulator kernel.
    /// </summary>
    internal sealed class SimulatorKernelPart : ISimulatorKernel
    {
        #region Constants 

        /// <summary>
        /// Timer resolution in milliseconds, passed to both timeBeginPeriod and timeEndPeriod. The
        /// two calls must use the same value to cancel each other out.
        /// </summary>
        private const uint TimeBeginEndPeriodInMilliseconds = 1;

        #endregion

        #region Fields

        private VeosServiceClient veosServiceClient;
        private SimulatorConfigFile configFile;
        /// <summary>
        /// Describes this kernel process itself as a client: host name, process, user, a fresh GUID
        /// for each startup and the loopback address. Initialize builds it, and OnShutdownRequested
        /// registers it.
        /// </summary>
        private AppManClient veosKernelClient;
        private FtpServerAccess ftpServer;
        private VeosKernelServiceServer veosKernelServiceServer;
        private SmartServicesAccessor smartServicesAccessor;
        private ApplicationManagerServiceClient applicationManagerServiceClient;
        private EventDispatcher eventDispatcher;
        private IBackplane backplane;
        #endregion

        #region Methods

        /// <inheritdoc />
        public event EventHandler<ClientsEventArgs> ClientsChanged;

        /// <inheritdoc />
        public event EventHandler<StateEventArgs> StateChanged;

        /// <inheritdoc />
        public bool RemoteAccessEnabled
        {
            get
            {
                // configFile is assigned only in MinimalStartup, so reading or writing this
                // property before then throws NullReferenceException.
                return this.configFile.RemoteAccessEnabled;
            }
            set
            {
                this.configFile.RemoteAccessEnabled = value;
            }
        }

        /// <summary>
        /// Only partly initializes the component so that file system access is available.
        /// </summary>
        public void MinimalStartup()
        {
            SimulationCoreNative.Initialize();

            var environmentAccessor = SimulatorKernelComponent.ApplicationCoreServices.ApplicationServices.GetExternalAccessorInstance<IEnvironmentAccessor2>();
            var userSettingsInitializer = new UserSettingsInitializer(environmentAccessor);
            userSettingsInitializer.ReadAndUpdate();

            // The config file is the only field this method sets. RemoteAccessEnabled depends on
            // it, and Startup later passes it to both service endpoints.
            this.configFile = new SimulatorConfigFile();
        }

        /// <summary>
        /// Starts the simulator kernel component.
        /// </summary>
        public void Startup()
        {
            this.MinimalStartup();

            // Makes the x64 binary folder the working directory, so relative paths used afterwards
            // resolve against it.
            Directory.SetCurrentDirectory(SimulatorKernelComponent.ApplicationCoreServices.ApplicationEnvironment.ApplicationRootDirectory.X64BinaryFilesFolder.FullPath);

            // Initialize must run before the objects below, because it creates ftpServer and
            // veosKernelClient, which the dispatcher, the application manager client and the
            // kernel service server receive.
            this.Initialize();
            this.backplane = SimulatorKernelComponent.BackplaneManager.Create();

            this.eventDispatcher = new EventDispatcher(this.backplane, this.OnStateChanged, this.ftpServer, this.SendCallbacks);
            this.smartServicesAccessor = new SmartServicesAccessor();
            this.smartServicesAccessor.Startup();

            // The same DisableAppMan flag decides whether SmartServicesAccessor launches the
            // application manager process. The client is created only after those processes have
            // started; otherwise the field stays null.
            if (!UserSettings.Instance.DisableAppMan)
            {
                this.applicationManagerServiceClient = new ApplicationManagerServiceClient(this.backplane, this.ftpServer, this.OnClientsChanged);
                this.applicationManagerServiceClient.Startup();
            }

            // applicationManagerServiceClient is null here when DisableAppMan is set, and the host
            // name is empty if the DNS lookup failed.
            this.veosKernelServiceServer = new VeosKernelServiceServer(this.applicationManagerServiceClient, this.backplane, this.configFile, this.veosKernelClient.HostName, this.OnShutdownRequested);
            this.veosKernelServiceServer.Startup();

            this.veosServiceClient = new VeosServiceClient(this.configFile, this.OnShutdownRequested);
            this.veosServiceClient.Startup();

            LogFile.Default.Trace(Resources.StartupCompleted);
        }

        /// <summary>
        /// Shuts down the simulator kernel component.
        /// </summary>
        public void Shutdown()
        {
            // Disposed first, ahead of the kernel service server that its SendCallbacks delegate
            // forwards to.
            this.eventDispatcher?.Dispose();

            this.veosKernelServiceServer?.Dispose();
            this.applicationManagerServiceClient?.Dispose();
            (this.backplane as IDisposable)?.Dispose();
            // Stops the helper service processes in reverse start order after the backplane and
            // application manager client are gone.
            this.smartServicesAccessor?.Dispose();
            this.ftpServer?.Dispose();
            this.veosServiceClient?.Dispose();

            LogFile.Default.ShowInConsole = false;
            // Logging stops only after all services are disposed, so anything logged during their
            // disposal still reaches the file.
            LogFile.Default.Stop();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Pairs with the TimeBeginPeriod call in Initialize, using the same
                // one-millisecond value.
                SimulatorKernelPart.TimeEndPeriod(SimulatorKernelPart.TimeBeginEndPeriodInMilliseconds);
            }
        }

        /// <summary>
        /// Abort the simulator kernel component.
        /// </summary>
        public void Abort()
        {
            // Only the backplane is aborted. Before Startup creates it, the null check makes this
            // call do nothing.
            this.backplane?.Abort();
        }

        private static string GetDnsHostName()
        {
            try
            {
                return Dns.GetHostName();
            }
            catch (SocketException ex)
            {
                // A failed lookup is logged and turned into an empty host name, so startup
                // continues. The empty name is then logged and handed to the kernel service
                // server.
                LogFile.Default.Error(String.Format("Could not get DNS host name. The following exception will be ignored: {0}", ex));
                return String.Empty;
            }
        }

        /// <summary>
        /// Runs messages, logging, client info, FTP server, log folder and environment variables in
        /// this order. The log folder lives under the FTP directory, and LogBasicInformation needs
        /// veosKernelClient.
        /// </summary>
        private void Initialize()
        {
            var applicationEnvironment = SimulatorKernelComponent.ApplicationCoreServices.ApplicationEnvironment;

            // Collect messages
            MessageTextManager.Instance.CollectMessages(applicationEnvironment.ApplicationRootDirectory.MessagesFolder.FullPath);

            // Start logging
            string logFilePath = Path.Combine(applicationEnvironment.UserSettingsDirectory.FullPath, "veoskernel.log");
            // The log file sits in the user settings directory. Shutdown turns console output off
            // again before stopping the log.
            LogFile.Default.Start(logFilePath, true);
            LogFile.Default.ShowInConsole = true;

            // Create client info
            this.veosKernelClient = new AppManClient()
            {
                HostName = SimulatorKernelPart.GetDnsHostName(),
                ProcessId = ProcessUtilities.CurrentProcessId,
                ProcessName = ProcessUtilities.CurrentProcessName,
                UserName = Environment.UserName,
                ClientId = Guid.NewGuid().ToString(),
                IpAddress = IPAddress.Loopback.ToString()
            };

            // Start Ftp server
            this.ftpServer = new FtpServerAccess();
            // Started here, before its FtpDirectoryPath is read for the logs folder and the
            // environment variable below.
            this.ftpServer.Start();

            // Create log directory
            string logDirectoryPath = Path.Combine(this.ftpServer.FtpDirectoryPath, "logs");
            // For example, an FTP directory D gives D/logs. The folder is created if missing, and
            // its path is stored in UserSettings.
            IDirectoryAccess logDirectory = new DirectoryAccess(logDirectoryPath);
            DirectoryHelper.CreateIfNotExists(logDirectory, true, false);
            UserSettings.Instance.LogFileDirectoryPath = logDirectoryPath;

            // Crash dump
            if (!UserSettings.Instance.DisableCrashHandler)
            {
                // The dump directory variable is set only while the crash handler is enabled. Like
                // the two variables below, it is set on this process before Startup launches the
                // helper service processes.
                Environment.SetEnvironmentVariable("VEOS_DUMP_DIRECTORY_PATH", ProcessUtilities.CurrentDumpDirectoryPath);
            }

            // Environment variables to access the log- and ftp-directory
            Environment.SetEnvironmentVariable("VEOS_LOG_DIRECTORY_PATH", applicationEnvironment.UserSettingsDirectory.FullPath);
            Environment.SetEnvironmentVariable("VEOS_FTP_DIRECTORY_PATH", this.ftpServer.FtpDirectoryPath);

            // Add basic information to the VEOS log file
            this.LogBasicInformation();

            // Log user settings
            UserSettings.Instance.LogCurrentSettings();

            // Timer
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows Timers FAQ
                // https://devblogs.microsoft.com/oldnewthing/20121101-00/?p=6193/
                SimulatorKernelPart.TimeBeginPeriod(SimulatorKernelPart.TimeBeginEndPeriodInMilliseconds);
            }
        }

        /// <summary>
        /// Writes the client info built in Initialize, plus the application version, so it must run
        /// after veosKernelClient exists.
        /// </summary>
        private void LogBasicInformation()
        {
            LogFile.Default.Trace("DNS host name: " + this.veosKernelClient.HostName);
            LogFile.Default.Trace("Process name: " + veosKernelClient.ProcessName);
            LogFile.Default.Trace(String.Format("Process id: {0}", this.veosKernelClient.ProcessId));
            LogFile.Default.Trace("User name: " + this.veosKernelClient.UserName);
            LogFile.Default.Trace(String.Format("VEOS version: {0}", SimulatorKernelComponent.ApplicationCoreServices.ApplicationInformation.ApplicationVersion));
        }

        private void OnShutdownRequested(string requester, bool force, string newVersion)
        {
            // A null or whitespace newVersion picks the plain message naming only the requester.
            // Any other value, for example "5.0", picks the message that also names the new
            // version.
            string logMessage = string.IsNullOrWhiteSpace(newVersion) ? string.Format(Resources.ClientRequestedShutdown, requester): string.Format(Resources.ClientRequestedShutdownForNewSimulator, requester, newVersion);

            new InfoMessage(logMessage).Submit();
            
            if (!force)
            {
                // For a non-forced request, the kernel registers itself and asks for Control
                // access before shutting down. When the application manager client is disabled,
                // these calls are skipped.
                applicationManagerServiceClient?.RegisterClient(veosKernelClient);

                try
                {
                    applicationManagerServiceClient?.SetAccessLevel(veosKernelClient, AccessLevelType.Control);
                }
                catch
                {
                    // If acquiring Control fails, the registration is undone and the exception
                    // rethrown, so no shutdown request is sent.
                    applicationManagerServiceClient?.UnregisterClient(veosKernelClient);
                    throw;
                }
            }

            // Reached after a forced request, or after Control access was granted.
            KernelDataForwarder.Instance.RequestSimulatorShutdown();
        }

        private void OnClientsChanged(IEnumerable<string> clients)
        {
            // Wraps the client list in event args. With no subscribers, nothing happens.
            this.ClientsChanged?.Invoke(this, new ClientsEventArgs(clients));
        }

        private void OnStateChanged(string state, bool enableAbort)
        {
            this.StateChanged?.Invoke(this, new StateEventArgs(state, enableAbort));
        }

        private void SendCallbacks(ConnectStreamResponse callback)
        {
            // The dispatcher is created before the kernel service server, so the null check drops
            // any callback that arrives before the server exists.
            this.veosKernelServiceServer?.SendCallbacks(callback);
        }

        #region Timer

        // Include the multimedia device control library, which controls the windows timer
        // https://docs.microsoft.com/en-us/windows/win32/api/mmsystem/nf-mmsystem-timebeginperiod

        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod", SetLastError = true)]
        private static extern uint TimeBeginPeriod(uint uMilliseconds);

        /// <summary>
        /// Undoes TimeBeginPeriod. Shutdown calls it with the same one-millisecond value on
        /// Windows.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod", SetLastError = true)]
        private static extern uint TimeEndPeriod(uint uMilliseconds);

        #endregion

        #endregion
    }
}
