// Stand-in for the simulation engine's backplane manager component (torneTec.Veos.Components.BackplaneManager); not the real engine.
using torneTec.Veos.Components.ComponentFoundation.Attributes;
using torneTec.Veos.Components.ComponentFoundation.Base;

namespace torneTec.Veos.Components.BackplaneManager
{
    /// <summary>Provides <see cref="IBackplaneManager"/>; consumes nothing.</summary>
    [MultiPortProvider(typeof(IBackplaneManager))]
    public class BackplaneManagerComponent : ComponentBase
    {
        protected override void CreateParts() => CreateIncludedComponentPart<BackplaneManagerPart>();

        protected override void ConnectRequiredInternal()
        {
            // The engine stand-in needs no other component.
        }
    }

    /// <summary>The component's part: creates a new engine per call.</summary>
    internal sealed class BackplaneManagerPart : IBackplaneManager
    {
        public IBackplane Create() => new Backplane();
    }
}
