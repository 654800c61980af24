/*
 * Checks that SimulatorConfigFile keeps its settings in the config file of the test host: a value
 * set through one instance is read by the next, the file can be read while another stream holds it
 * open for reading, and an unparsable file is rewritten with remote access off and the host's
 * port.
 */
using torneTec.Veos.Components.SimulatorKernel.Internal.Config;
using Xunit;

namespace SimulatorKernel.Tests
{
    public class SimulatorConfigFileTests
    {
        [Fact]
        public void RemoteAccessWrittenByOneInstanceIsReadByTheNext()
        {
            using var host = new KernelHost();
            // No save call follows, so setting the property must write the file itself.
            new SimulatorConfigFile().RemoteAccessEnabled = true;

            var next = new SimulatorConfigFile();

            Assert.True(next.RemoteAccessEnabled);
            Assert.Equal(host.Port, next.VeosKernelServicePort);
        }

        [Fact]
        public void FileOpenedByAnotherReaderIsStillRead()
        {
            using var host = new KernelHost();
            new SimulatorConfigFile().RemoteAccessEnabled = true;

            // FileShare.Read lets others read but not write, so the new instance must read the
            // file without asking for write access.
            using (new System.IO.FileStream(KernelHost.ConfigFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                Assert.True(new SimulatorConfigFile().RemoteAccessEnabled);
            }
        }

        [Fact]
        public void UnreadableFileIsReplaced()
        {
            using var host = new KernelHost();
            // Truncated XML that cannot be parsed.
            System.IO.File.WriteAllText(KernelHost.ConfigFilePath, "<VeosKernelConfiguration>broken");

            var config = new SimulatorConfigFile();

            Assert.False(config.RemoteAccessEnabled);
            // The rewritten file carries the port the host uses.
            Assert.Contains($"<VeosKernelServicePort>{host.Port}</VeosKernelServicePort>", System.IO.File.ReadAllText(KernelHost.ConfigFilePath));
        }
    }
}
