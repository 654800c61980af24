/*
 * Hosts the local FTP server for the kernel's files. The constructor fixes the served directory
 * and the server log path under the user settings directory. Start creates the directory, starts
 * the log, launches the server and records the port it reports, and Dispose stops both.
 */
using System;
using System.IO;
using torneTec.Veos.Libraries.VeosCore.FileSystem;
using torneTec.Veos.Libraries.VeosCore.Logging;
using SharpFtpServer;

namespace torneTec.Veos.Components.SimulatorKernel.Internal.Services
{
  /// <summary>
  /// Provides functionality to create and start the local FTP server for all
  /// file transfers.
  /// </summary>
  internal sealed class FtpServerAccess : IDisposable
  {
    /// <summary>
    /// Adapts the server's logging interface to a LogFile by writing each entry's ToString text.
    /// </summary>
    private sealed class FtpLogFileRouter : ILogFileRouter
    {
      private readonly LogFile logFile;

      public FtpLogFileRouter(LogFile logFile)
      {
        this.logFile = logFile;
      }

      public void Error(object entry)
      {
        logFile.Error(entry.ToString());
      }

      public void Info(object entry)
      {
        logFile.Info(entry.ToString());
      }
    }

    private readonly string ftpLogFilePath;
    private readonly LogFile ftpLogFile = new LogFile(33554432L);
    private IFtpServer ftpServer;

    public FtpServerAccess()
    {
      var kernelDirectory = SimulatorKernelComponent.ApplicationCoreServices.ApplicationEnvironment.UserSettingsDirectory.FullPath;
      FtpDirectoryPath = Path.Combine(kernelDirectory, "ftp");

      ftpLogFilePath = Path.Combine(kernelDirectory, "veoskernelftp.log");
    }

    public string FtpDirectoryPath { get; }

    public int FtpPort { get; private set; }

    public void Start()
    {
      var directoryAccess = new DirectoryAccess(FtpDirectoryPath);
      DirectoryHelper.CreateIfNotExists(directoryAccess, true, false);
      ftpLogFile.Start(ftpLogFilePath, true);
      // The log file is started before the server is created, so the router can write from the
      // first entry.
      ftpServer = FtpServerFactory.CreateFtpServer(new FtpLogFileRouter(ftpLogFile));
      ftpServer.AddFtpUser("ftp", "ftp", FtpDirectoryPath);
      ftpServer.AddAnonymousFtpUser(FtpDirectoryPath);
      // FtpPort stays 0 until this line has run.
      FtpPort = ftpServer.Start(0);
    }

    public void Dispose()
    {
      // ftpServer is null when Start was never called, so Dispose works either way.
      ftpServer?.Stop();
      ftpLogFile.Stop();
    }
  }
}
