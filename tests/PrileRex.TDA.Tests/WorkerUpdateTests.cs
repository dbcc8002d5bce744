/*
 * Runs silent updates for several versions against the stub data. 3.2.10 installs fully, 9.9.9 has
 * no assignment, 3.2.7 has downloads that fail, and 3.1.4 has no modules. Each case checks the
 * reported steps and, where relevant, the files laid out and the version recorded in the registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PrileRex.TDA.Update;
using Xunit;

namespace PrileRex.TDA.Tests
{
    public class WorkerUpdateTests
    {
        private static Options Update(string version)
        {
            return new Options { UpdateVersion = new Version(version), ReleaseKey = new Guid(StubRun.ReleaseKey), IsSilent = true };
        }

        [Fact]
        public async Task UpdateInstallsModulesRecordsVersionAndRemovesOldCache()
        {
            StubRun.Reset();
            // A cache folder for an older version is made first, so the run must remove it and
            // leave only 3.2.10.
            Directory.CreateDirectory(Path.Combine(StubRun.Folder, "Cache", "3.2.1"));

            var (result, steps) = await StubRun.Start(Update("3.2.10"));

            Assert.True(result);
            Assert.All(steps, step => Assert.Equal("Success", step.Value));
            // Core must hold exactly the core executable, while the Viewer folder holds both its
            // executable and viewer-maps.dat.
            Assert.Equal(new[] { "TDA.Core.exe" }, Directory.GetFiles(Path.Combine(StubRun.Folder, "Core")).Select(Path.GetFileName));
            Assert.True(File.Exists(Path.Combine(StubRun.Folder, "Viewer", "TDA.Viewer.exe")));
            Assert.True(File.Exists(Path.Combine(StubRun.Folder, "Viewer", "viewer-maps.dat")));
            Assert.Equal("3.2.10", StubRun.ReadTDAValue("TDAVersion"));
            Assert.Equal(new[] { "3.2.10" }, Directory.GetDirectories(Path.Combine(StubRun.Folder, "Cache")).Select(Path.GetFileName));

            // Nothing is left to install: the core is not updated again, and every step still reports.
            var (again, stepsAgain) = await StubRun.Start(Update("3.2.10"));

            Assert.False(again);
            // Keys are sorted before comparing because a dictionary's order follows when each step
            // happened to report.
            Assert.Equal(steps.Keys.OrderBy(k => k), stepsAgain.Keys.OrderBy(k => k));
            Assert.All(stepsAgain, step => Assert.Equal("Success", step.Value));
        }

        [Fact]
        public async Task UpdateWithoutAssignmentReportsItAndEnds()
        {
            StubRun.Reset();

            var (result, steps) = await StubRun.Start(Update("9.9.9"));

            Assert.False(result);
            Assert.Equal("Failed: Unable to retrieve the SW Assignment.", steps["TDA Update process"]);
        }

        [Fact]
        public async Task UpdateWhoseDownloadsFailReportsThemAndKeepsTheRecordedVersion()
        {
            StubRun.Reset();
            // Recording 3.2.1 first lets the test see that a failed update leaves that value in
            // place.
            new Update.Common.CommonOpsManager().WriteTDAVersionToRegistry("3.2.1");

            var (_, steps) = await StubRun.Start(Update("3.2.7"));

            Assert.StartsWith("Failed:", steps["Verify install/version of .NET"]);
            Assert.StartsWith("Failed:", steps["Verify presence of Module dependencies"]);
            Assert.StartsWith("Failed:", steps["Verify install/version of Module TDA Viewer"]);
            Assert.StartsWith("Failed:", steps["Updating version in Registry"]);
            Assert.Equal("3.2.1", StubRun.ReadTDAValue("TDAVersion"));
        }

        [Fact]
        public async Task UpdateWithoutModulesReportsItAndEnds()
        {
            StubRun.Reset();

            var (result, steps) = await StubRun.Start(Update("3.1.4"));

            Assert.False(result);
            // Without modules the run ends before the registry version step is ever started.
            Assert.False(steps.ContainsKey("Updating version in Registry"));
        }
    }
}
