/*
 * Checks that an EventDispatcher turns backplane state changes into ConnectStreamResponse
 * callbacks and state strings for the host, in the order the backplane goes through them. The test
 * runs a full initialize, load, start, pause and stop cycle while the dispatcher is alive, then
 * checks that nothing more is forwarded once it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using torneTec.Veos.Components;
using torneTec.Veos.Components.SimulatorKernel.Internal;
using torneTec.Veos.Components.SimulatorKernel.Internal.Services;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.DataContracts;
using Xunit;
using Case = torneTec.Veos.Contracts.VeosKernel.ConnectStreamResponse.ResponseOneofCase;

namespace SimulatorKernel.Tests
{
    public class EventDispatcherTests
    {
        [Fact]
        public void BackplaneCommandsReachCallbacksAndHostInOrder()
        {
            using var host = new KernelHost();
            using var ftpServer = new FtpServerAccess();
            ftpServer.Start();
            // Log files go under the ftp folder, so the File callback can give a path relative to
            // the ftp root, as checked at the end.
            UserSettings.Instance.LogFileDirectoryPath = Path.Combine(ftpServer.FtpDirectoryPath, "logs");
            var osaFilePath = Path.Combine(Path.GetTempPath(), "dispatched.osa");
            System.IO.File.WriteAllText(osaFilePath, "application");
            var backplane = SimulatorKernelComponent.BackplaneManager.Create();
            var callbacks = new List<ConnectStreamResponse>();
            var states = new List<string>();

            // Both callbacks may run on other threads, hence the locks around the lists.
            using (new EventDispatcher(backplane, (state, enableAbort) => { lock (states) states.Add(state); }, ftpServer, callback => { lock (callbacks) callbacks.Add(callback); }))
            {
                backplane.Initialize(new UploadedFile(@"C:\models\dispatched.osa", osaFilePath)).Wait();
                backplane.Load().Wait();
                backplane.Start().Wait();
                // Running for 300 ms lets simulation time advance and sets the lower bound for the
                // elapsed real time checked below.
                Thread.Sleep(300);
                backplane.Pause().Wait();
                backplane.Stop().Wait();
            }

            var dispatched = callbacks.Count;
            // A message submitted after disposal must add no callback, showing the dispatcher has
            // unsubscribed.
            new InfoMessage("after the dispatcher").Submit();
            Assert.Equal(dispatched, callbacks.Count);

            // Periodic time and message callbacks depend on timing, so they are left out of the
            // ordered check.
            var events = callbacks.Where(c => c.ResponseCase is not (Case.SimulationTimeInNanoseconds or Case.Message)).ToList();
            Assert.Equal(new[] { Case.Initializing, Case.Initialized, Case.Loading, Case.File, Case.Loaded, Case.Starting, Case.Started, Case.Pausing, Case.Paused, Case.Stopping, Case.Stopped },
                events.Select(c => c.ResponseCase));
            Assert.Equal("dispatched", events[1].Initialized.ExecutableApplication.Name);
            Assert.True(events[7].Pausing.SimulationTimeInNanoseconds > 0);
            // events[7] is Pausing and events[10] is Stopped; simulation time must not move
            // between pause and stop.
            Assert.Equal(events[7].Pausing.SimulationTimeInNanoseconds, events[10].Stopped.SimulationTimeInNanoseconds);
            Assert.True(events[10].Stopped.ElapsedRealTimeSinceSimulationStart.ToTimeSpan() >= TimeSpan.FromMilliseconds(300));
            Assert.Contains(callbacks, c => c.ResponseCase == Case.SimulationTimeInNanoseconds);

            // The host sees the application name while initializing and then the simulation time
            // with six decimals; Stopped follows loading directly.
            Assert.Equal(new[] { "Initializing - dispatched", "Initialized - dispatched", "Loading - 0.000000 s", "Stopped - 0.000000 s", "Starting - 0.000000 s", "Running - 0.000000 s" }, states.Take(6));
            Assert.Contains(states, state => state.StartsWith("Pausing - ") && state != "Pausing - 0.000000 s");

            var file = events[3].File;
            Assert.Equal(ftpServer.FtpPort, file.Port);
            // The path is relative to the ftp root: the logs folder plus the application name with
            // .log.
            Assert.Equal("/logs/dispatched.log", file.RelativeServerFilePath);
            Assert.Contains(file, backplane.GetSettingsSnapshot().LogFiles);
            (backplane as IDisposable)?.Dispose();
        }
    }
}
