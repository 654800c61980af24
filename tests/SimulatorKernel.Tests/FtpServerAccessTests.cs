/*
 * Checks that FtpServerAccess serves a file written to its folder over FTP, both for the user ftp
 * and for an anonymous login with any password.
 */
using System.IO;
using System.Net;
using torneTec.Veos.Components.SimulatorKernel.Internal.Services;
using Xunit;

namespace SimulatorKernel.Tests
{
    public class FtpServerAccessTests
    {
        [Theory]
        [InlineData("ftp", "ftp")]
        [InlineData("anonymous", "guest@example.org")]
        public void ServesTheFtpFolder(string user, string password)
        {
            using var host = new KernelHost();
            using var ftpServer = new FtpServerAccess();
            ftpServer.Start();
            System.IO.File.WriteAllText(Path.Combine(ftpServer.FtpDirectoryPath, "served.txt"), "kernel log");

#pragma warning disable SYSLIB0014
            // FtpWebRequest is marked obsolete, hence the suppressed warning around its creation.
            var request = (FtpWebRequest)WebRequest.Create($"ftp://127.0.0.1:{ftpServer.FtpPort}/served.txt");
#pragma warning restore SYSLIB0014
            request.Credentials = new NetworkCredential(user, password);
            using var response = request.GetResponse();
            using var reader = new StreamReader(response.GetResponseStream());

            Assert.Equal("kernel log", reader.ReadToEnd());
        }
    }
}
