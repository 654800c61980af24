// Stand-in for the simulation engine's backplane manager (torneTec.Veos.Components.BackplaneManager); not the real engine.
using torneTec.Veos.Components.BackplaneManager;

namespace torneTec.Veos.Components
{
    /// <summary>Creates backplanes, each an engine running one simulation.</summary>
    public interface IBackplaneManager
    {
        /// <summary>Creates a new backplane in state NoInit.</summary>
        IBackplane Create();
    }
}
