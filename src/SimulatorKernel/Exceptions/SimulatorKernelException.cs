using System;
using torneTec.Veos.Libraries.VeosCore.Exceptions;

namespace torneTec.Veos.Components.SimulatorKernel.Exceptions
{
    /// <summary>
    /// Thrown when the simulator kernel cannot do what was asked, e.g. start a smart service.
    /// </summary>
    [Serializable()]
    public sealed class SimulatorKernelException : VeosCoreException
    {
        public SimulatorKernelException(string message) : base(message)
        {
        }
    }
}
