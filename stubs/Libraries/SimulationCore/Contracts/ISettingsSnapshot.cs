// Stand-in for the outside library torneTec.Veos.Libraries.SimulationCore (contracts); not the real product.
using System.Collections.Generic;
using torneTec.Veos.Contracts.VeosKernel;

namespace torneTec.Veos.Libraries.SimulationCore.Contracts
{
    /// <summary>The simulator's settings and state at one moment.</summary>
    public interface ISettingsSnapshot
    {
        SimulationSettings SimulationSettings { get; }
        ExecutableApplication ExecutableApplication { get; }
        SimulatorStateType SimulatorState { get; }
        IEnumerable<File> LogFiles { get; }
    }
}
