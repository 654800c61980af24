/*
 * Wraps a text as an error-severity, display-only message tagged with the kernel component's
 * module name and main and sub module numbers.
 */
using torneTec.Veos.Libraries.SimulationCore.Messages;
using torneTec.Veos.Libraries.VeosCore.MessageHandling;

namespace torneTec.Veos.Components.SimulatorKernel.Internal
{
    /// <summary>
    /// An error message of this component.
    /// </summary>
    internal sealed class ErrorMessage : VeosBaseMessage
    {
        public ErrorMessage(string text)
            : base(SimulatorKernelComponent.ModuleName, SimulatorKernelComponent.MainModuleNumber, SimulatorKernelComponent.SubModuleNumber, Severity.Error, DialogFormat.DisplayOnly, text)
        {
        }
    }
}
