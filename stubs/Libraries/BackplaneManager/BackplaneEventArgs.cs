// Stand-in for the simulation engine's event arguments (torneTec.Veos.Components.BackplaneManager); not the real engine.
using System;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore.Timers;

namespace torneTec.Veos.Components.BackplaneManager
{
    /// <summary>An application file is being initialized.</summary>
    public class InitializingEventArgs : EventArgs
    {
        public InitializingEventArgs(string osaFileName) => OsaFileName = osaFileName;

        public string OsaFileName { get; }

        public override string ToString() => $"OsaFileName: {OsaFileName}";
    }

    /// <summary>An application has been initialized.</summary>
    public class InitializedEventArgs : EventArgs
    {
        public InitializedEventArgs(ExecutableApplication executable) => Executable = executable;

        public ExecutableApplication Executable { get; }

        public override string ToString() => $"Executable: {Executable?.Name}";
    }

    /// <summary>A state change at a simulation time; the -ed events of Unload, Pause, Stop and Terminate also carry the elapsed real time.</summary>
    public class SimulationTimeEventArgs : EventArgs
    {
        public SimulationTimeEventArgs(SimulationTime simulationTime, TimeSpan elapsedRealTimeSinceSimulationStart)
        {
            SimulationTime = simulationTime;
            ElapsedRealTimeSinceSimulationStart = elapsedRealTimeSinceSimulationStart;
        }

        public SimulationTime SimulationTime { get; }

        public TimeSpan ElapsedRealTimeSinceSimulationStart { get; }

        public override string ToString() =>
            $"SimulationTime: {SimulationTime}, ElapsedRealTimeSinceSimulationStart: {ElapsedRealTimeSinceSimulationStart}";
    }

    /// <summary>A simulation setting has changed.</summary>
    public class SimulationSettingEventArgs : EventArgs
    {
        public SimulationSettingEventArgs(SimulationSetting simulationSetting) => SimulationSetting = simulationSetting;

        public SimulationSetting SimulationSetting { get; }

        public override string ToString() => $"SimulationSetting: {SimulationSetting}";
    }

    /// <summary>An application process setting has changed.</summary>
    public class ApplicationProcessSettingEventArgs : EventArgs
    {
        public ApplicationProcessSettingEventArgs(ApplicationProcessSetting setting) => Setting = setting;

        public ApplicationProcessSetting Setting { get; }

        public override string ToString() => $"Setting: {Setting}";
    }
}
