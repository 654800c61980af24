// Stand-in for the outside library torneTec.Veos.Libraries.SimulationCore (timers); not the real product.
using System;
using System.Collections.Concurrent;

namespace torneTec.Veos.Libraries.SimulationCore.Timers
{
    /// <summary>Thread-safe queue: senders never block, receivers wait up to a timeout.</summary>
    public class BufferedChannel<T>
    {
        private readonly BlockingCollection<T> items = new BlockingCollection<T>(new ConcurrentQueue<T>());

        public void Send(T value) => items.Add(value);

        public bool TryReceive(TimeSpan timeout, out T value) => items.TryTake(out value, timeout);
    }
}
