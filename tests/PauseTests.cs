/*
 * Checks that the service, paused with SIGUSR1, does not act on an AutoUpdate value written while
 * paused, tries the download within 15 seconds after SIGUSR2, and then stops on SIGTERM.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BRARENEX.Service.AutoUpdate.Tests
{
    public class PauseTests
    {
        [Fact]
        public void PausedServiceChecksOnlyAfterContinue()
        {
            using (var run = new ServiceRun("primary", null))
            {
                // mono-service handles SIGUSR1 once its SigCgt mask has bit 0x200.
                Assert.True(ServiceRun.WaitFor(() => (Convert.ToUInt64(File.ReadLines("/proc/" + run.Process.Id + "/status").First(l => l.StartsWith("SigCgt:")).Substring(7).Trim(), 16) & 0x200) != 0, 20));
                run.Signal("USR1");
                // AutoUpdate is written only after the pause and points at a port with nothing
                // listening, so a tried download shows only as the installer file appearing in
                // InstallPath.
                run.WriteValues(ServiceRun.FreeAddress() + "HC_x64.msi");
                // Eight seconds is the window in which the service could have tried the download.
                Thread.Sleep(8000);
                Assert.False(File.Exists(run.InstallPath + "HC_x64.msi"), "the download was tried while paused");
                run.Signal("USR2");
                Assert.True(ServiceRun.WaitFor(() => File.Exists(run.InstallPath + "HC_x64.msi"), 15), "the download was not tried after continue");
                run.Signal("TERM");
                Assert.True(run.Process.WaitForExit(10000));
            }
        }
    }
}
