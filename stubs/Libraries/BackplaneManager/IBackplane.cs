// Stand-in for the simulation engine's backplane interfaces (torneTec.Veos.Components.BackplaneManager); not the real engine.
using System;
using System.Threading.Tasks;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore.Contracts;
using torneTec.Veos.Libraries.SimulationCore.DataContracts;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using File = torneTec.Veos.Contracts.VeosKernel.File;

namespace torneTec.Veos.Components.BackplaneManager
{
    /// <summary>The engine: runs one application through its states and raises an -ing and an -ed event per command.</summary>
    public interface IBackplane
    {
        event EventHandler<InitializingEventArgs> Initializing;
        event EventHandler<InitializedEventArgs> Initialized;
        event EventHandler<SimulationTimeEventArgs> Loading, Loaded, Unloading, Unloaded, Starting, Started, Continuing, Continued,
            Pausing, Paused, Stopping, Stopped, Terminating, Terminated;
        event EventHandler<ApplicationProcessSettingEventArgs> ApplicationProcessSettingChanged;

        /// <summary>Simulation settings and the current simulation time.</summary>
        IBackplaneConfiguration Configuration { get; }

        /// <summary>Reads the uploaded file and makes the application from it.</summary>
        Task<ExecutableApplication> Initialize(UploadedFile file);

        /// <summary>Loads the initialized application (state Stopped).</summary>
        Task Load();

        /// <summary>Unloads the application (state Initialized).</summary>
        Task Unload();

        /// <summary>Starts a stopped simulation or continues a paused one.</summary>
        Task Start();

        /// <summary>Pauses a running simulation.</summary>
        Task Pause();

        /// <summary>Stops the simulation and resets its time.</summary>
        Task Stop();

        /// <summary>Advances a stopped or paused simulation by one step time.</summary>
        Task<SimulationTime> Step();

        /// <summary>Stores a setting of an application process.</summary>
        Task<ApplicationProcessSetting> SetApplicationProcessSetting(ApplicationProcessSetting setting);

        /// <summary>Settings, application, state and log files as they are now.</summary>
        ISettingsSnapshot GetSettingsSnapshot();

        /// <summary>Adds a log file to the ones the snapshots list.</summary>
        void RegisterLogFile(File file);

        /// <summary>Terminates a loaded simulation at once.</summary>
        void Abort();
    }

    /// <summary>Simulation settings of a backplane.</summary>
    public interface IBackplaneConfiguration
    {
        /// <summary>The simulation time now.</summary>
        SimulationTime CurrentTime { get; }

        event EventHandler<SimulationSettingEventArgs> SimulationSettingChanged;

        /// <summary>Validates and stores one setting.</summary>
        Task<SimulationSetting> SetSimulationSetting(SimulationSetting setting);
    }
}
