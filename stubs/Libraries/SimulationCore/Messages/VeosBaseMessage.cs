// Stand-in for the outside library torneTec.Veos.Libraries.SimulationCore (messages); not the real product.
using torneTec.Veos.Libraries.VeosCore.MessageHandling;

namespace torneTec.Veos.Libraries.SimulationCore.Messages
{
    /// <summary>Base of the messages a module submits to the message forwarder.</summary>
    public abstract class VeosBaseMessage
    {
        protected VeosBaseMessage(string moduleName, int mainModuleNumber, int subModuleNumber, Severity severity, DialogFormat dialogFormat, string text)
        {
            (ModuleName, MainModuleNumber, SubModuleNumber, Severity, DialogFormat, Text) = (moduleName, mainModuleNumber, subModuleNumber, severity, dialogFormat, text);
        }

        public string ModuleName { get; }
        public int MainModuleNumber { get; }
        public int SubModuleNumber { get; }
        public Severity Severity { get; }
        public DialogFormat DialogFormat { get; }
        public string Text { get; }

        /// <summary>Submits this message to <see cref="VeosMessageForwarder.Default"/> as a VEOS message.</summary>
        public void Submit() => VeosMessageForwarder.Default.Submit(VeosMessageType.VEOS, this);
    }
}
