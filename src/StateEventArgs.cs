using System;

namespace torneTec.Veos.Components
{
    /// <summary>
    /// Carries the simulator state text and whether an abort is possible in it.
    /// </summary>
    public class StateEventArgs : EventArgs
    {
        public StateEventArgs(string state, bool enableAbort)
        {
            this.State = state;
            this.EnableAbort = enableAbort;
        }

        public string State { get; }

        public bool EnableAbort { get; }
    }
}
