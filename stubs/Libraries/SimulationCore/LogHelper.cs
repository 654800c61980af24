// Stand-in for the outside library torneTec.Veos.Libraries.SimulationCore (logging helpers); not the real product.
using System;
using System.Globalization;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Libraries.VeosCore.Logging;

namespace torneTec.Veos.Libraries.SimulationCore
{
    /// <summary>Log lines for exceptions and for the kernel's contract objects.</summary>
    public static class LogHelper
    {
        public static void Log(this Exception exception, string caption) =>
            LogFile.Default.Error($"Exception {caption}: {exception}");

        public static string ToLogString(this Client client, string address) => client == null
            ? $"unknown client [{address}]"
            : $"{client.UserName}@{client.HostName} {client.ProcessName}({client.ProcessId}) {client.ClientId} [{address}]";

        public static string ToLogString(this SimulationSetting setting) => setting?.SettingCase switch
        {
            SimulationSetting.SettingOneofCase.StopTimeInNanoseconds => $"StopTime={new SimulationTime(setting.StopTimeInNanoseconds)}",
            SimulationSetting.SettingOneofCase.PauseTimeInNanoseconds => $"PauseTime={new SimulationTime(setting.PauseTimeInNanoseconds)}",
            SimulationSetting.SettingOneofCase.StepTimeInNanoseconds => $"StepTime={new SimulationTime(setting.StepTimeInNanoseconds)}",
            SimulationSetting.SettingOneofCase.RealTimeFactor => "RealTimeFactor=" + setting.RealTimeFactor.ToString(CultureInfo.InvariantCulture),
            _ => "no setting"
        };

        public static string ToLogString(this ApplicationProcessSetting setting) => setting == null
            ? "no setting"
            : $"{setting.ApplicationProcess}.{setting.Name}={setting.Value}";
    }
}
