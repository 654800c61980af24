// Stand-in for the outside library torneTec.Veos.Libraries.SimulationCore (user settings); not the real product.
using System;
using System.Reflection;
using torneTec.Veos.Libraries.VeosCore.Logging;

namespace torneTec.Veos.Libraries.SimulationCore
{
    /// <summary>Process-wide user settings of the simulator.</summary>
    public sealed class UserSettings
    {
        public static UserSettings Instance { get; } = new UserSettings();
        public int SerialNumber { get; set; }
        public bool DisableBam { get; set; }
        public bool DisableDsDaq { get; set; }
        public bool DisableMotMan { get; set; }
        public bool DisableRtt { get; set; }
        public bool DisableMsgMan { get; set; }
        public bool DisableHim { get; set; }
        public bool DisablePMap { get; set; }
        public bool DisableAppMan { get; set; }
        public bool DisableXcp { get; set; }
        public bool DisableByp { get; set; }
        public bool DisableCrashHandler { get; set; }
        public TimeSpan OverrunDetectionTimeout { get; set; }
        public TimeSpan AsFastAsPossibleTimeout { get; set; }
        public TimeSpan SoftRealTimeTimeout { get; set; }
        public string LogFileDirectoryPath { get; set; }

        /// <summary>Writes every setting to the log, one trace line each.</summary>
        public void LogCurrentSettings()
        {
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                LogFile.Default.Trace(nameof(UserSettings), $"{property.Name} = {property.GetValue(this)}");
            }
        }
    }
}
