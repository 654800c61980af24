using System;

namespace torneTec.Veos.Components
{
    /// <summary>
    /// The port the simulator kernel component provides to its host.
    /// </summary>
    public interface ISimulatorKernel
    {
        /// <summary>
        /// Raised when the application manager reports a changed list of clients.
        /// </summary>
        event EventHandler<ClientsEventArgs> ClientsChanged;

        /// <summary>
        /// Raised when the simulator state text changes.
        /// </summary>
        event EventHandler<StateEventArgs> StateChanged;

        /// <summary>
        /// Gets or sets whether clients on other hosts may connect; persisted in the config file.
        /// </summary>
        bool RemoteAccessEnabled { get; set; }

        /// <summary>
        /// Only partly initializes the kernel so that its settings are available.
        /// </summary>
        void MinimalStartup();

        /// <summary>
        /// Starts the kernel and its services.
        /// </summary>
        void Startup();

        /// <summary>
        /// Stops the kernel and its services.
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Aborts the running simulation.
        /// </summary>
        void Abort();
    }
}
