/*
 * Sends the current simulation time every 100 ms from a background thread that runs between Start
 * and Stop. Each update is also reported as a "Running - <time>" status with abort allowed. Start
 * and Stop share a lock, so at most one thread exists at a time, and EventDispatcher calls them on
 * lifecycle events.
 */
using System;
using System.Threading;
using torneTec.Veos.Components.BackplaneManager;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Messages;
using torneTec.Veos.Libraries.VeosCore.Logging;

namespace torneTec.Veos.Components.SimulatorKernel.Internal.Services
{
  internal sealed class SimulationTimeThread : IDisposable
  {
    private const string ThreadName = "Simulation Time Thread";
    private readonly IBackplane backplane;
    private readonly Action<string, bool> stateChanged;
    private readonly Action<ConnectStreamResponse> sendCallbacks;
    private Thread thread;
    private readonly AutoResetEvent stopThread = new AutoResetEvent(false);
    private readonly object lockObject = new object();

    public SimulationTimeThread(
      IBackplane backplane,
      Action<string, bool> stateChanged,
      Action<ConnectStreamResponse> sendCallbacks)
    {
      this.backplane = backplane;
      this.stateChanged = stateChanged;
      this.sendCallbacks = sendCallbacks;
    }

    public void Start()
    {
      lock (lockObject)
      {
        if (thread != null)
        {
          return;
        }

        // Clears any signal left by a Stop that found no running thread; otherwise the new loop
        // would end at once.
        stopThread.Reset();
        thread = new Thread(DoSending)
        {
          IsBackground = true,
          Name = ThreadName
        };
        thread.Start();
      }
    }

    public void Stop()
    {
      lock (lockObject)
      {
        // Stop blocks until the loop finishes its current iteration. The loop body must never call
        // Stop, because a thread cannot join itself.
        stopThread.Set();
        thread?.Join();
        thread = null;
      }
    }

    public void Dispose()
    {
      Stop();
      stopThread.Dispose();
    }

    private void DoSending()
    {
      try
      {
        while (!stopThread.WaitOne(100))
        {
          var simulationTime = backplane.Configuration.CurrentTime;
          stateChanged($"{SimulatorStateType.Running} - {simulationTime}", true);
          sendCallbacks(new ConnectStreamResponse
          {
            SimulationTimeInNanoseconds = simulationTime.TotalNanoSeconds
          });
        }
      }
      catch (Exception e)
      {
        // After an exception the thread ends, but the field still refers to it. Start therefore
        // returns early until Stop clears the field.
        LogFile.Default.Error($"Unexpected error in {ThreadName}. The thread will be stopped. Reason: {e}");
        new ErrorMessage(Properties.Resources.SimulationTimeThread_UnexpectedException).Submit();
        KernelDataForwarder.Instance.RequestSimulatorShutdown();
      }
    }
  }
}
