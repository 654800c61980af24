using System;
using torneTec.Veos.Components.ComponentFoundation.Attributes;
using torneTec.Veos.Components.ComponentFoundation.Base;
using torneTec.Veos.Components.SimulatorKernel.Internal;

namespace torneTec.Veos.Components
{
    /// <summary>
    /// Represents the simulator kernel component.
    /// </summary>
    [MultiPortProvider(typeof(ISimulatorKernel))]
    [MultiPortConsumer(typeof(IApplicationCoreServices))]
    [MultiPortConsumer(typeof(IBackplaneManager))]
    public class SimulatorKernelComponent : ComponentBase
    {
        /// <summary>
        /// Module name and numbers identify this component; changing them changes how it is
        /// identified wherever they are read.
        /// </summary>
        internal const string ModuleName = "SimulatorKernel";
        internal const int MainModuleNumber = 99;
        internal const int SubModuleNumber = 110;

        /// <summary>
        /// Provides access to the application core services component.
        /// </summary>
        internal static IApplicationCoreServices ApplicationCoreServices
        {
            get;
            private set;
        }

        /// <summary>
        /// Provides access to the backplane manager component.
        /// </summary>
        internal static IBackplaneManager BackplaneManager
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates the parts of the component.
        /// </summary>
        protected override void CreateParts()
        {
            // The part is the only thing this component creates; it reads the static services
            // above, so it must not run before ConnectRequiredInternal.
            this.CreateIncludedComponentPart<SimulatorKernelPart>();
        }

        /// <summary>
        /// Connects required components internal.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Could not get the component for the required interface.</exception>
        protected override void ConnectRequiredInternal()
        {
            // Both dependencies are cached in static properties, so a second container connecting
            // replaces them for every SimulatorKernelPart.
            ApplicationCoreServices = this.Container.GetProvidedComponentPart<IApplicationCoreServices>();
            if (ApplicationCoreServices == null)
            {
                throw new InvalidOperationException("Could not get the component for the following required interface: IApplicationCoreServices.");
            }

            // Checked separately so the exception names exactly which required interface the
            // container could not supply.
            BackplaneManager = this.Container.GetProvidedComponentPart<IBackplaneManager>();
            if (BackplaneManager == null)
            {
                throw new InvalidOperationException("Could not get the component for the following required interface: IBackplaneManager.");
            }
        }
    }
}
