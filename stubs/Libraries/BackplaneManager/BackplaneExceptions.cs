// Stand-in for the simulation engine's exceptions (torneTec.Veos.Components.BackplaneManager.Exceptions); not the real engine.
using torneTec.Veos.Libraries.VeosCore.Exceptions;

namespace torneTec.Veos.Components.BackplaneManager.Exceptions
{
    /// <summary>The command is not allowed in the simulator's current state.</summary>
    public class InvalidSimulatorStateException : VeosCoreException
    {
        public InvalidSimulatorStateException(string message) : base(message) { }
    }

    /// <summary>A simulation setting is not valid.</summary>
    public class InvalidSimulationSettingException : VeosCoreException
    {
        public InvalidSimulationSettingException(string message) : base(message) { }
    }

    /// <summary>An application process setting is not valid.</summary>
    public class InvalidApplicationProcessSettingException : VeosCoreException
    {
        public InvalidApplicationProcessSettingException(string message) : base(message) { }
    }

    /// <summary>The simulation has terminated; only Stop and Unload are allowed.</summary>
    public class SimulationTerminatedException : VeosCoreException
    {
        public SimulationTerminatedException(string message) : base(message) { }
    }

    /// <summary>Another command is still running.</summary>
    public class PendingCommandException : VeosCoreException
    {
        public PendingCommandException(string message) : base(message) { }
    }

    /// <summary>The client is not connected.</summary>
    public class NotConnectedException : VeosCoreException
    {
        public NotConnectedException(string message) : base(message) { }
    }
}
