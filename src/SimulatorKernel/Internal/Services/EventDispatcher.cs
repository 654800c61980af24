/*
 * Subscribes to the backplane's lifecycle and setting events, to the VEOS message forwarder and to
 * kernel log-file notifications, and turns each event into a ConnectStreamResponse pushed through
 * sendCallbacks. Lifecycle handlers also report a status text and an abort flag through
 * stateChanged. They start or stop a SimulationTimeThread, which sends the running simulation time
 * between Started or Continued and the next Pausing, Stopping, Unloading or Terminating. New log
 * files get a path relative to the FTP root of the shared FtpServerAccess and are registered with
 * the backplane. Subscriptions last from construction until Dispose.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using torneTec.Veos.Components.BackplaneManager;
using torneTec.Veos.Components.BackplaneManager.Exceptions;
using torneTec.Veos.Components.SimulatorKernel.Properties;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.DataContracts;
using torneTec.Veos.Libraries.SimulationCore.Messages;
using torneTec.Veos.Libraries.VeosCore.Logging;
using torneTec.Veos.Libraries.VeosCore.MessageHandling;
using Google.Protobuf.WellKnownTypes;
using File = torneTec.Veos.Contracts.VeosKernel.File;

namespace torneTec.Veos.Components.SimulatorKernel.Internal.Services
{
  /// <summary>
  /// Dispatches events from the backplane and the kernel and forwards them via
  /// the callback stream.
  /// </summary>
  internal class EventDispatcher : IDisposable
  {
    /// <summary>
    /// Writes a trace entry under the "Event" category, made of the handler name and its arguments,
    /// such as "Loading(&lt;e.ToString()&gt;)". The caller's name fills method automatically.
    /// </summary>
    private static void LogEvent(string arguments, [CallerMemberName] string method = "")
    {
      LogFile.Default.Trace("Event", $"{method}({arguments})");
    }

    /// <summary>
    /// Builds a file's server path as seen from the FTP root. Example: relativeTo C:\k\ftp and path
    /// C:\k\ftp\logs\a.log give the URI paths /C:/k/ftp and /C:/k/ftp/logs/a.log, and stripping the
    /// prefix leaves /logs/a.log. A path outside relativeTo keeps its whole URI path.
    /// </summary>
    private static string GetRelativeNetworkPath(string relativeTo, string path)
    {
      // path may be relative and is made absolute first. relativeTo is not, so it must already be
      // absolute for the Uri constructor to accept it.
      path = Path.GetFullPath(path);
      // Converting both to URI paths gives forward slashes and the same escaping on both sides (a
      // space becomes %20), so the prefix test compares like with like.
      path = new Uri(path).AbsolutePath;
      relativeTo = new Uri(relativeTo).AbsolutePath;
      // Windows file paths ignore case, so on Windows the prefix match ignores case too; elsewhere
      // it is exact.
      var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

      if (path.StartsWith(relativeTo, comparison))
      {
        path = path.Substring(relativeTo.Length);
      }

      // Makes the result always start with a slash, for example when relativeTo ends with a slash
      // and the remainder is logs/a.log.
      if (!path.StartsWith("/"))
      {
        path = '/' + path;
      }

      return path;
    }

    /// <summary>
    /// Receives a status text and whether aborting is allowed at that moment. The same delegate is
    /// handed to the SimulationTimeThread.
    /// </summary>
    private readonly Action<string, bool> stateChanged;
    private readonly FtpServerAccess ftpServerAccess;
    private readonly Action<ConnectStreamResponse> sendCallbacks;
    private readonly IBackplane backplane;
    private readonly SimulationTimeThread simulationTimeThread;

    public EventDispatcher(
      IBackplane backplane,
      Action<string, bool> stateChanged,
      FtpServerAccess ftpServerAccess,
      Action<ConnectStreamResponse> sendCallbacks)
    {
      this.backplane = backplane;
      this.stateChanged = stateChanged;
      this.ftpServerAccess = ftpServerAccess;
      this.sendCallbacks = sendCallbacks;

      ConnectEvents();

      simulationTimeThread = new SimulationTimeThread(backplane, stateChanged, sendCallbacks);
    }

    /// <summary>
    /// Unsubscribes before disposing the time thread, so no later backplane event can call Start or
    /// Stop on it.
    /// </summary>
    public void Dispose()
    {
      DisconnectEvents();
      simulationTimeThread.Dispose();
    }

    private void ConnectEvents()
    {
      backplane.Initializing += Initializing;
      backplane.Initialized += Initialized;
      backplane.Loading += Loading;
      backplane.Loaded += Loaded;
      backplane.Unloading += Unloading;
      backplane.Unloaded += Unloaded;
      backplane.Starting += Starting;
      backplane.Started += Started;
      backplane.Continuing += Continuing;
      backplane.Continued += Continued;
      backplane.Pausing += Pausing;
      backplane.Paused += Paused;
      backplane.Stopping += Stopping;
      backplane.Stopped += Stopped;
      backplane.Terminating += Terminating;
      backplane.Terminated += Terminated;
      backplane.ApplicationProcessSettingChanged += ApplicationProcessSettingChanged;
      backplane.Configuration.SimulationSettingChanged += SimulationSettingChanged;
      VeosMessageForwarder.Default.MessageSubmitted += MessageTransmitted;
      KernelDataForwarder.Instance.LogFileCreated += OnLogFileCreated;
    }

    /// <summary>
    /// Must remove exactly the handlers added in ConnectEvents. A handler left attached keeps this
    /// instance reachable from its event source and keeps sending responses after disposal.
    /// </summary>
    private void DisconnectEvents()
    {
      backplane.Initializing -= Initializing;
      backplane.Initialized -= Initialized;
      backplane.Loading -= Loading;
      backplane.Loaded -= Loaded;
      backplane.Unloading -= Unloading;
      backplane.Unloaded -= Unloaded;
      backplane.Starting -= Starting;
      backplane.Started -= Started;
      backplane.Continuing -= Continuing;
      backplane.Continued -= Continued;
      backplane.Pausing -= Pausing;
      backplane.Paused -= Paused;
      backplane.Stopping -= Stopping;
      backplane.Stopped -= Stopped;
      backplane.Terminating -= Terminating;
      backplane.Terminated -= Terminated;
      backplane.ApplicationProcessSettingChanged -= ApplicationProcessSettingChanged;
      backplane.Configuration.SimulationSettingChanged -= SimulationSettingChanged;
      VeosMessageForwarder.Default.MessageSubmitted -= MessageTransmitted;
      KernelDataForwarder.Instance.LogFileCreated -= OnLogFileCreated;
    }

    private void Initializing(object sender, InitializingEventArgs e)
    {
      LogEvent(e.ToString());
      // For an OSA file C:\sims\demo.osa the status reads "Initializing - demo", because
      // StateChanged prefixes the handler name.
      StateChanged(Path.GetFileNameWithoutExtension(e.OsaFileName), true);
      sendCallbacks(new ConnectStreamResponse
      {
        Initializing = new Initializing
        {
          OsaFileName = e.OsaFileName
        }
      });
    }

    private void Initialized(object sender, InitializedEventArgs e)
    {
      LogEvent(e.ToString());
      // Completed transitions pass false. Aborting is therefore offered only while a transition is
      // in progress or the simulation runs.
      StateChanged(e.Executable.Name, false);
      sendCallbacks(new ConnectStreamResponse
      {
        Initialized = new Initialized
        {
          ExecutableApplication = e.Executable
        }
      });
    }

    private void Loading(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      StateChanged(e.SimulationTime, true);
      sendCallbacks(new ConnectStreamResponse
      {
        Loading = new Loading
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds
        }
      });
    }

    private void Loaded(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      // The third argument replaces the caller name, so the status reads "Stopped - <time>"
      // instead of "Loaded - <time>".
      StateChanged(e.SimulationTime, false, "Stopped");
      sendCallbacks(new ConnectStreamResponse
      {
        Loaded = new Loaded
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds
        }
      });
    }

    private void Unloading(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      // The time thread is stopped before the Unloading status is reported, so a late periodic
      // "Running" update cannot overwrite it. Stop joins the thread, so this handler waits for the
      // current update to finish.
      simulationTimeThread.Stop();
      StateChanged(e.SimulationTime, true);
      sendCallbacks(new ConnectStreamResponse
      {
        Unloading = new Unloading
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds
        }
      });
    }

    private void Unloaded(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      StateChanged(e.SimulationTime, false);
      sendCallbacks(new ConnectStreamResponse
      {
        Unloaded = new Unloaded
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds,
          ElapsedRealTimeSinceSimulationStart = Duration.FromTimeSpan(e.ElapsedRealTimeSinceSimulationStart)
        }
      });
    }

    private void Starting(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      StateChanged(e.SimulationTime, true);
      sendCallbacks(new ConnectStreamResponse
      {
        Starting = new Starting
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds
        }
      });
    }

    private void Started(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      // Reported as "Running - <time>" with abort allowed, the same form the time thread uses for
      // its periodic updates.
      StateChanged(e.SimulationTime, true, "Running");
      sendCallbacks(new ConnectStreamResponse
      {
        Started = new Started
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds
        }
      });
      // Started only after the Started response has been sent, so clients see that response before
      // the first time update. Start does nothing if a thread is already running.
      simulationTimeThread.Start();
    }

    private void Pausing(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      // As in Unloading, periodic updates end before the transitional status is reported.
      simulationTimeThread.Stop();
      StateChanged(e.SimulationTime, true);
      sendCallbacks(new ConnectStreamResponse
      {
        Pausing = new Pausing
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds
        }
      });
    }

    private void Paused(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      StateChanged(e.SimulationTime, false);
      sendCallbacks(new ConnectStreamResponse
      {
        Paused = new Paused
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds,
          ElapsedRealTimeSinceSimulationStart = Duration.FromTimeSpan(e.ElapsedRealTimeSinceSimulationStart)
        }
      });
    }

    private void Continuing(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      StateChanged(e.SimulationTime, true);
      sendCallbacks(new ConnectStreamResponse
      {
        Continuing = new Continuing
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds
        }
      });
    }

    private void Continued(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      StateChanged(e.SimulationTime, true, "Running");
      sendCallbacks(new ConnectStreamResponse
      {
        Continued = new Continued
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds
        }
      });
      simulationTimeThread.Start();
    }

    private void Stopping(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      simulationTimeThread.Stop();
      StateChanged(e.SimulationTime, true);
      sendCallbacks(new ConnectStreamResponse
      {
        Stopping = new Stopping
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds
        }
      });
    }

    private void Stopped(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      StateChanged(e.SimulationTime, false);
      sendCallbacks(new ConnectStreamResponse
      {
        Stopped = new Stopped
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds,
          ElapsedRealTimeSinceSimulationStart = Duration.FromTimeSpan(e.ElapsedRealTimeSinceSimulationStart)
        }
      });
    }

    private void Terminating(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      // Every transition out of running stops the updates. Stop returns at once when no thread is
      // running.
      simulationTimeThread.Stop();
      StateChanged(e.SimulationTime, true);
      sendCallbacks(new ConnectStreamResponse
      {
        Terminating = new Terminating
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds
        }
      });
    }

    private void Terminated(object sender, SimulationTimeEventArgs e)
    {
      LogEvent(e.ToString());
      StateChanged(e.SimulationTime, false);
      sendCallbacks(new ConnectStreamResponse
      {
        Terminated = new Terminated
        {
          SimulationTimeInNanoseconds = e.SimulationTime.TotalNanoSeconds,
          ElapsedRealTimeSinceSimulationStart = Duration.FromTimeSpan(e.ElapsedRealTimeSinceSimulationStart)
        }
      });
    }

    private void SimulationSettingChanged(object sender, SimulationSettingEventArgs e)
    {
      LogEvent(e.ToString());
      sendCallbacks(new ConnectStreamResponse
      {
        SimulationSettingChanged = new SimulationSettingChanged
        {
          SimulationSetting = e.SimulationSetting
        }
      });
    }

    /// <summary>
    /// method defaults to the calling handler's name through CallerMemberName, giving texts such as
    /// "Paused - &lt;time&gt;". Passing it explicitly replaces that prefix.
    /// </summary>
    private void StateChanged(object arguments, bool enableAbort, [CallerMemberName] string method = "")
    {
      stateChanged($"{method} - {arguments}", enableAbort);
    }

    private void ApplicationProcessSettingChanged(object sender, ApplicationProcessSettingEventArgs e)
    {
      LogEvent(e.ToString());
      sendCallbacks(new ConnectStreamResponse
      {
        ApplicationProcessSettingChanged = new ApplicationProcessSettingChanged
        {
          ApplicationProcessSetting = e.Setting
        }
      });
    }

    /// <summary>
    /// Every message is forwarded to clients, even one with blank text. Blank text is only kept out
    /// of the log file.
    /// </summary>
    private void MessageTransmitted(object sender, VeosBaseMessageEventArgs e)
    {
      // Conversion throws ArgumentOutOfRangeException for an unmapped message type, severity or
      // dialog format. That ends this handler before anything is logged or sent.
      var message = e.Convert();

      if (!string.IsNullOrWhiteSpace(message.Text))
      {
        // The log level follows the converted severity, with the module name as category. For
        // instance, a source Severity.Panic becomes Error and is written with
        // LogFile.Default.Error.
        switch (message.Severity)
        {
          case MessageSeverityType.None:
          case MessageSeverityType.Information:
            LogFile.Default.Info(message.ModuleName, message.Text);
            break;
          case MessageSeverityType.Warning:
            LogFile.Default.Warning(message.ModuleName, message.Text);
            break;
          case MessageSeverityType.Error:
            LogFile.Default.Error(message.ModuleName, message.Text);
            break;
          case MessageSeverityType.Detail:
            LogFile.Default.Trace(message.ModuleName, message.Text);
            break;
        }
      }

      sendCallbacks(new ConnectStreamResponse
      {
        Message = message
      });
    }

    /// <summary>
    /// Publishes a newly created kernel log file so clients can fetch it over FTP. For example,
    /// &lt;ftp root&gt;\logs\k.log gets the relative path /logs/k.log.
    /// </summary>
    private void OnLogFileCreated(object sender, LogFileEventArgs e)
    {
      var relativeServerFilePath = GetRelativeNetworkPath(ftpServerAccess.FtpDirectoryPath, e.LogFilePath);
      // Port is read when the event fires, so FtpServerAccess.Start must have run before log files
      // appear for the port to be the server's.
      var file = new File
      {
        FileType = FileType.Kernel,
        Port = ftpServerAccess.FtpPort,
        ProtocolType = ProtocolType.Ftp,
        FullServerFilePath = e.LogFilePath,
        RelativeServerFilePath = relativeServerFilePath
      };

      // The backplane is told about the file before clients are, so it is already registered when
      // the File response arrives.
      backplane.RegisterLogFile(file);

      sendCallbacks(new ConnectStreamResponse
      {
        File = file
      });
    }
  }
}
