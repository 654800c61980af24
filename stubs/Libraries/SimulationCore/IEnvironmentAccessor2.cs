// Stand-in for the outside library torneTec.Veos.Libraries.SimulationCore (settings access); not the real product.
using torneTec.Common.Configuration;

namespace torneTec.Veos.Libraries.SimulationCore
{
    /// <summary>Access to the user settings store.</summary>
    public interface IEnvironmentAccessor2
    {
        IReadSettings ReadSettings { get; }
        IWriteSettings WriteSettings { get; }
    }
}
