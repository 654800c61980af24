// Stand-in for the simulation engine (torneTec.Veos.Components.BackplaneManager); not the real engine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using torneTec.Veos.Components.BackplaneManager.Exceptions;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Contracts;
using torneTec.Veos.Libraries.SimulationCore.DataContracts;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Libraries.VeosCore.Exceptions;
using File = torneTec.Veos.Contracts.VeosKernel.File;
using State = torneTec.Veos.Contracts.VeosKernel.SimulatorStateType;
using Case = torneTec.Veos.Contracts.VeosKernel.SimulationSetting.SettingOneofCase;

namespace torneTec.Veos.Components.BackplaneManager
{
    /// <summary>
    /// Plain engine. While running, a background loop advances the simulation time with real time times
    /// RealTimeFactor in steps of StepTime. Commands run on the caller and return finished tasks (failures
    /// inside them); events are raised on the same thread, outside the lock, -ing before -ed.
    /// </summary>
    internal sealed class Backplane : IBackplane, IBackplaneConfiguration, IDisposable
    {
        private static readonly State[] LoadedStates = { State.Stopped, State.Running, State.Paused, State.Terminated };

        private readonly object sync = new object();
        private readonly SimulationSettings settings = new SimulationSettings { StepTimeInNanoseconds = 1_000_000, RealTimeFactor = 1 };
        private readonly Dictionary<(string, string), ApplicationProcessSetting> processSettings = new();
        private readonly List<File> logFiles = new();
        private State state = State.Noinit;
        private ExecutableApplication executable;
        private long time;
        private Stopwatch sinceStart;
        private bool busy;
        private int runId;
        private Thread runThread;

        public event EventHandler<InitializingEventArgs> Initializing;
        public event EventHandler<InitializedEventArgs> Initialized;
        public event EventHandler<SimulationTimeEventArgs> Loading, Loaded, Unloading, Unloaded, Starting, Started, Continuing, Continued,
            Pausing, Paused, Stopping, Stopped, Terminating, Terminated;
        public event EventHandler<ApplicationProcessSettingEventArgs> ApplicationProcessSettingChanged;
        public event EventHandler<SimulationSettingEventArgs> SimulationSettingChanged;

        public IBackplaneConfiguration Configuration => this;

        public SimulationTime CurrentTime => new SimulationTime(Interlocked.Read(ref time));

        private TimeSpan Elapsed => sinceStart?.Elapsed ?? TimeSpan.Zero;

        public Task<ExecutableApplication> Initialize(UploadedFile file) => Command(new[] { State.Noinit, State.Initialized }, () =>
        {
            var osaFileName = file.OriginalFilePath.Split('/', '\\').Last();
            Initializing?.Invoke(this, new InitializingEventArgs(osaFileName));
            if (!System.IO.File.Exists(file.LocalFilePath) || System.IO.File.ReadAllBytes(file.LocalFilePath).Length == 0)
            {
                throw new VeosCoreException($"The uploaded file '{file.LocalFilePath}' is missing or empty.");
            }

            var application = new ExecutableApplication { Name = Path.GetFileNameWithoutExtension(osaFileName) };
            lock (sync)
            {
                executable = application;
                processSettings.Clear();
                state = State.Initialized;
            }

            Initialized?.Invoke(this, new InitializedEventArgs(application.Clone()));
            return application.Clone();
        });

        /// <summary>Also writes the application's log file and reports it through the kernel data forwarder.</summary>
        public Task Load() => Command(new[] { State.Initialized }, () =>
        {
            Raise(Loading);
            var name = executable.Name;
            var path = KernelDataForwarder.Instance.RequestPhysicalFilePath(name, FileType.Kernel, name + ".log");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(UserSettings.Instance.LogFileDirectoryPath, name + ".log");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            System.IO.File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} Application {name} loaded.{Environment.NewLine}");
            KernelDataForwarder.Instance.OnLogFileCreated(path);
            Transition(null, State.Stopped, Loaded, false);
        });

        public Task Unload() => Command(LoadedStates, () =>
        {
            StopRunLoop();
            Transition(Unloading, State.Initialized, Unloaded, true);
            Reset();
        });

        public Task Start() => Command(new[] { State.Stopped, State.Paused }, () =>
        {
            if (state == State.Paused)
            {
                Transition(Continuing, State.Running, Continued, false);
            }
            else
            {
                sinceStart ??= Stopwatch.StartNew();
                Transition(Starting, State.Running, Started, false);
            }
        });

        public Task Pause() => Command(new[] { State.Running }, () =>
        {
            StopRunLoop();
            Transition(Pausing, State.Paused, Paused, true);
        });

        /// <summary>Stops and resets the simulation time to zero after Stopped.</summary>
        public Task Stop() => Command(new[] { State.Running, State.Paused, State.Terminated }, () =>
        {
            StopRunLoop();
            Transition(Stopping, State.Stopped, Stopped, true);
            Reset();
        });

        public Task<SimulationTime> Step() => Command(new[] { State.Stopped, State.Paused }, () =>
        {
            bool terminate;
            lock (sync)
            {
                sinceStart ??= Stopwatch.StartNew();
                var stop = settings.StopTimeInNanoseconds;
                var next = time + settings.StepTimeInNanoseconds;
                Interlocked.Exchange(ref time, stop > time && next > stop ? stop : next);
                terminate = stop > 0 && time >= stop;
            }

            var reached = CurrentTime;
            if (terminate)
            {
                Transition(Terminating, State.Terminated, Terminated, true);
            }

            return reached;
        });

        public Task<SimulationSetting> SetSimulationSetting(SimulationSetting setting) => Guarded(() =>
        {
            var s = setting.Clone();
            var error = s.SettingCase switch
            {
                Case.None => "no value is set",
                Case.StopTimeInNanoseconds when s.StopTimeInNanoseconds < 0 => "StopTime is negative",
                Case.PauseTimeInNanoseconds when s.PauseTimeInNanoseconds < 0 => "PauseTime is negative",
                Case.StepTimeInNanoseconds when s.StepTimeInNanoseconds <= 0 => "StepTime is not above 0",
                Case.RealTimeFactor when !(s.RealTimeFactor > 0) => "RealTimeFactor is not above 0",
                _ => null
            };
            if (error != null)
            {
                throw new InvalidSimulationSettingException($"Invalid simulation setting {s}: {error}.");
            }

            lock (sync)
            {
                switch (s.SettingCase)
                {
                    case Case.StopTimeInNanoseconds: settings.StopTimeInNanoseconds = s.StopTimeInNanoseconds; break;
                    case Case.PauseTimeInNanoseconds: settings.PauseTimeInNanoseconds = s.PauseTimeInNanoseconds; break;
                    case Case.StepTimeInNanoseconds: settings.StepTimeInNanoseconds = s.StepTimeInNanoseconds; break;
                    default: settings.RealTimeFactor = s.RealTimeFactor; break;
                }
            }

            SimulationSettingChanged?.Invoke(this, new SimulationSettingEventArgs(s.Clone()));
            return s;
        });

        public Task<ApplicationProcessSetting> SetApplicationProcessSetting(ApplicationProcessSetting setting) => Guarded(() =>
        {
            var s = setting.Clone();
            lock (sync)
            {
                if (executable == null)
                {
                    throw new InvalidApplicationProcessSettingException("No application is initialized.");
                }

                if (string.IsNullOrWhiteSpace(s.ApplicationProcess))
                {
                    throw new InvalidApplicationProcessSettingException($"The setting '{s.Name}' names no application process.");
                }

                processSettings[(s.ApplicationProcess, s.Name)] = s;
            }

            ApplicationProcessSettingChanged?.Invoke(this, new ApplicationProcessSettingEventArgs(s.Clone()));
            return s;
        });

        public ISettingsSnapshot GetSettingsSnapshot()
        {
            lock (sync)
            {
                return new Snapshot(settings.Clone(), executable?.Clone(), state, logFiles.Select(f => f.Clone()).ToList());
            }
        }

        public void RegisterLogFile(File file)
        {
            lock (sync)
            {
                logFiles.RemoveAll(f => f.FullServerFilePath == file.FullServerFilePath);
                logFiles.Add(file.Clone());
            }
        }

        /// <summary>Terminates a stopped, running or paused simulation at once, pending command or not.</summary>
        public void Abort()
        {
            lock (sync)
            {
                if (state is not (State.Stopped or State.Running or State.Paused))
                {
                    return;
                }
            }

            StopRunLoop();
            Transition(Terminating, State.Terminated, Terminated, true);
        }

        public void Dispose() => StopRunLoop();

        private Task Command(State[] allowed, Action body, [CallerMemberName] string name = "") =>
            Command(allowed, () => { body(); return true; }, name);

        /// <summary>Checks pending command and state, then runs the body with the command flag set.</summary>
        private Task<T> Command<T>(State[] allowed, Func<T> body, [CallerMemberName] string name = "") => Guarded(() =>
        {
            lock (sync)
            {
                if (busy)
                {
                    throw new PendingCommandException($"{name} refused: another command is still running.");
                }

                if (!allowed.Contains(state))
                {
                    throw state == State.Terminated
                        ? new SimulationTerminatedException($"{name} refused: the simulation has terminated; only Stop and Unload are allowed.")
                        : new InvalidSimulatorStateException($"{name} is not allowed in state {state}.");
                }

                busy = true;
            }

            try
            {
                return body();
            }
            finally
            {
                lock (sync)
                {
                    busy = false;
                }
            }
        });

        private static Task<T> Guarded<T>(Func<T> body)
        {
            try
            {
                return Task.FromResult(body());
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        /// <summary>Raises the -ing event, enters the state (starting the run loop for Running), raises the -ed event.</summary>
        private void Transition(EventHandler<SimulationTimeEventArgs> before, State next, EventHandler<SimulationTimeEventArgs> after, bool withElapsed)
        {
            Raise(before);
            SimulationTimeEventArgs args;
            lock (sync)
            {
                state = next;
                args = new SimulationTimeEventArgs(CurrentTime, withElapsed ? Elapsed : TimeSpan.Zero);
                if (next == State.Running)
                {
                    var id = ++runId;
                    runThread = new Thread(() => RunLoop(id)) { IsBackground = true, Name = "Backplane run loop" };
                    runThread.Start();
                }
            }

            after?.Invoke(this, args);
        }

        private void Raise(EventHandler<SimulationTimeEventArgs> handler) =>
            handler?.Invoke(this, new SimulationTimeEventArgs(CurrentTime, TimeSpan.Zero));

        private void Reset()
        {
            lock (sync)
            {
                Interlocked.Exchange(ref time, 0);
                sinceStart = null;
            }
        }

        private void StopRunLoop()
        {
            Thread thread;
            lock (sync)
            {
                runId++;
                thread = runThread;
                runThread = null;
            }

            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        /// <summary>Advances time until this loop is stopped, or pauses at PauseTime / terminates at StopTime.</summary>
        private void RunLoop(int id)
        {
            var clock = new Stopwatch();
            long baseTime = 0;
            double factor = 0;
            var pause = false;
            while (true)
            {
                bool terminate, act;
                lock (sync)
                {
                    if (id != runId)
                    {
                        return;
                    }

                    var stop = settings.StopTimeInNanoseconds;
                    var pauseAt = settings.PauseTimeInNanoseconds;
                    if (!pause && !(stop > 0 && time >= stop))
                    {
                        if (factor != settings.RealTimeFactor)
                        {
                            factor = settings.RealTimeFactor;
                            baseTime = time;
                            clock.Restart();
                        }

                        var step = settings.StepTimeInNanoseconds;
                        var target = baseTime + (long)(clock.Elapsed.TotalNanoseconds * factor);
                        var next = time + Math.Max(0, target - time) / step * step;
                        if (pauseAt > time && next >= pauseAt)
                        {
                            next = pauseAt;
                            pause = true;
                        }

                        if (stop > time && next >= stop)
                        {
                            next = stop;
                        }

                        Interlocked.Exchange(ref time, next);
                    }

                    terminate = stop > 0 && time >= stop;
                    act = (terminate || pause) && !busy;
                    if (act)
                    {
                        busy = true;
                        runId++;
                        runThread = null;
                    }
                }

                if (act)
                {
                    Transition(terminate ? Terminating : Pausing, terminate ? State.Terminated : State.Paused, terminate ? Terminated : Paused, true);
                    lock (sync)
                    {
                        busy = false;
                    }

                    return;
                }

                Thread.Sleep(1);
            }
        }

        private sealed record Snapshot(SimulationSettings SimulationSettings, ExecutableApplication ExecutableApplication,
            State SimulatorState, IEnumerable<File> LogFiles) : ISettingsSnapshot;
    }
}
