/*
 * Tests uninstall both after a full update and with nothing installed, the started signal set by
 * Worker.Signal, and font lookup by name in any letter case.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PrileRex.TDA.Update;
using PrileRex.TDA.Update.Common;
using Xunit;

namespace PrileRex.TDA.Tests
{
    public class UninstallSignalFontTests
    {
        [Fact]
        public async Task UninstallAfterUpdateRemovesServicesCacheAndRegistry()
        {
            StubRun.Reset();
            await StubRun.Start(new Options { UpdateVersion = new Version("3.2.10"), ReleaseKey = new Guid(StubRun.ReleaseKey), IsSilent = true });
            var commonOps = new CommonOpsManager();
            // Starting the driver and service gives the uninstall running services to stop, which
            // the last assertion checks.
            await commonOps.CoreWindowsDriverStart();
            await commonOps.CoreWindowsServiceStart();
            // An extra Registration subkey checks that uninstall removes the whole TDA key tree,
            // not only values the update wrote.
            Registry.LocalMachine.CreateSubKey(TDAUpdateConfig.TDARegPath + @"\Registration").SetValue("Data", "token");

            var (result, steps) = await StubRun.Start(new Options { IsUninstall = true });

            Assert.True(result);
            Assert.Equal("Success", steps["Uninstall solution"]);
            Assert.Null(Registry.LocalMachine.OpenSubKey(TDAUpdateConfig.TDARegPath));
            Assert.False(Directory.Exists(Path.Combine(StubRun.Folder, "Cache")));
            Assert.False(commonOps.CoreWindowsServiceIsRunning());
        }

        [Fact]
        public async Task UninstallWithoutServicesReportsFailure()
        {
            StubRun.Reset();

            // After Reset no services exist, so the uninstall step reports its generic failure
            // message.
            var (_, steps) = await StubRun.Start(new Options { IsUninstall = true });

            Assert.Equal("Failed: Uninstall failed. Please contact an administrator for assistance.", steps["Uninstall solution"]);
        }

        [Fact]
        public void SignalSetsTheStartedEvent()
        {
            // The test opens or creates the named manual-reset event itself; WaitOne(0) only reads
            // whether Signal has set it, without waiting.
            using (var started = new EventWaitHandle(false, EventResetMode.ManualReset, "TDAUpdateStarted"))
            {
                Worker.Signal();

                Assert.True(started.WaitOne(0));
            }
        }

        [Fact]
        public void FontResourceMapServesLoadedFontsByNameInAnyCase()
        {
            var fonts = new FontResourceMap();

            Assert.Equal("Poppins", fonts["poppins-regular"].Name);
            Assert.Equal("Poppins", fonts["POPPINS-MEDIUM"].Name);
            Assert.Equal("Lato", fonts["lato-Regular"].Name);
            Assert.Equal("Lato", fonts["Lato-BOLD"].Name);
            Assert.Equal("Roboto", fonts["roboto-regular"].Name);
            // A name with no loaded font throws a plain Exception with this message instead of
            // giving a fallback font.
            Assert.Equal("Font Arial not available", Assert.Throws<Exception>(() => fonts["Arial"]).Message);
        }
    }
}
