// Stand-in for the outside library torneTec.Veos.Libraries.SimulationCore (timers); not the real product.
using System.Globalization;

namespace torneTec.Veos.Libraries.SimulationCore.Timers
{
    /// <summary>A point in simulated time, kept in nanoseconds.</summary>
    public readonly struct SimulationTime(long nanoseconds)
    {
        private const double NanosecondsPerSecond = 1e9;

        public static SimulationTime Zero => new SimulationTime(0);
        public long TotalNanoSeconds { get; } = nanoseconds;

        public static double ConvertNanosecondsToSeconds(long nanoseconds) => nanoseconds / NanosecondsPerSecond;

        public static long ConvertSecondsToNanoseconds(double seconds) => (long)System.Math.Round(seconds * NanosecondsPerSecond);

        public override string ToString() =>
            ConvertNanosecondsToSeconds(TotalNanoSeconds).ToString("F6", CultureInfo.InvariantCulture) + " s";
    }
}
