using System;
using System.Collections.Generic;

namespace torneTec.Veos.Components
{
    /// <summary>
    /// Carries the clients connected to the simulator, one text line each.
    /// </summary>
    public class ClientsEventArgs : EventArgs
    {
        public ClientsEventArgs(IEnumerable<string> clients)
        {
            this.Clients = clients;
        }

        public IEnumerable<string> Clients { get; }
    }
}
