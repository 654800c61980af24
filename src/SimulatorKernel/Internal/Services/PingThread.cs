/*
 * Runs a background thread, started by the constructor, that sends a Ping response once per second
 * until disposed. An exception on that thread is logged, reported as an error message and turned
 * into a simulator shutdown request.
 */
using System;
using System.Threading;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Messages;
using torneTec.Veos.Libraries.VeosCore.Logging;

namespace torneTec.Veos.Components.SimulatorKernel.Internal.Services
{
  internal sealed class PingThread : IDisposable
  {
    private const string ThreadName = "Ping Thread";
    private readonly Thread thread;
    private readonly AutoResetEvent stopThread = new AutoResetEvent(false);
    private readonly Action<ConnectStreamResponse> sendCallbacks;

    public PingThread(Action<ConnectStreamResponse> sendCallbacks)
    {
      this.sendCallbacks = sendCallbacks;
      thread = new Thread(DoPing)
      {
        IsBackground = true,
        Name = ThreadName
      };
      thread.Start();
    }

    public void Dispose()
    {
      stopThread.Set();
      // The stop event is disposed only if the thread ended within one second. A thread still
      // inside WaitOne would otherwise use a disposed handle.
      if (thread.Join(TimeSpan.FromSeconds(1)))
      {
        stopThread.Dispose();
      }
    }

    private void DoPing()
    {
      try
      {
        // WaitOne returns true when signalled, which ends the loop. A ping is sent after each
        // one-second timeout, so the first one goes out a second after construction.
        while (!stopThread.WaitOne(1000))
        {
          sendCallbacks(new ConnectStreamResponse { Ping = new PingCallback() });
        }
      }
      catch (Exception e)
      {
        LogFile.Default.Error($"Unexpected error in {ThreadName}. The thread will be stopped. Reason: {e}");
        new ErrorMessage(Properties.Resources.PingThread_UnexpectedException).Submit();
        KernelDataForwarder.Instance.RequestSimulatorShutdown();
      }
    }
  }
}
