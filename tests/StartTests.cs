/*
 * Starts the service with AutoUpdate pointing at a loopback port where nothing listens, then
 * checks that it tries the download, logs the failure, keeps AutoUpdate set and stops on SIGTERM.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace BRARENEX.Service.AutoUpdate.Tests
{
    public class StartTests
    {
        [Fact]
        public void ServiceStartsAndChecksForAPendingUpdate()
        {
            using (var run = new ServiceRun("primary", ServiceRun.FreeAddress() + "HC_x64.msi"))
            {
                Assert.True(ServiceRun.WaitFor(() => File.Exists(run.InstallPath + "HC_x64.msi"), 20), "the download was not tried");
                // This gives the service time to write the failed download to its log.
                Thread.Sleep(3000);
                var log = new FileInfo(run.InstallPath + "Logs/UpdateInstaller.txt");
                Assert.True(log.Exists && log.Length > 0, "the errors were not logged");
                // A failed download must leave AutoUpdate in place for a later check.
                Assert.NotNull(run.Value("AutoUpdate"));
                run.Signal("TERM");
                Assert.True(run.Process.WaitForExit(10000), "SIGTERM did not stop the service");
            }
        }
    }
}
