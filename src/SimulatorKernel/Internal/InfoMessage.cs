/*
 * Wraps a text as an information-severity, display-only message tagged with the kernel component's
 * module name and main and sub module numbers.
 */
using torneTec.Veos.Libraries.SimulationCore.Messages;
using torneTec.Veos.Libraries.VeosCore.MessageHandling;

namespace torneTec.Veos.Components.SimulatorKernel.Internal
{
    /// <summary>
    /// An information message of this component.
    /// </summary>
    internal sealed class InfoMessage : VeosBaseMessage
    {
        public InfoMessage(string text)
            : base(SimulatorKernelComponent.ModuleName, SimulatorKernelComponent.MainModuleNumber, SimulatorKernelComponent.SubModuleNumber, Severity.Information, DialogFormat.DisplayOnly, text)
        {
        }
    }
}
