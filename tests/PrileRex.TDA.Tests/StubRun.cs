/*
 * Shared harness for the Worker tests. Its static constructor starts one StubServer for the whole
 * test run and points TDAUpdateConfig at it, Reset clears state before a test, and Start runs a
 * Worker and gathers its steps. Parallel tests are turned off assembly-wide because all tests
 * share the registry key, folders, static Worker flags and config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;
using PrileRex.TDA.Update;
using PrileRex.TDA.Update.Common;
using Stubs.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrileRex.TDA.Tests
{
    /// <summary>
    /// Runs the Worker as Program does, against stubs/Server started in-process on a free port, with the
    /// stand-in sc on PATH; each run starts from an empty registry key, cache and service list.
    /// </summary>
    internal static class StubRun
    {
        public const string ReleaseKey = "4a7c9e2b-1d3f-4b5a-8c6e-9f0a1b2c3d4e";

        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public static readonly StubServer Server;

        static StubRun()
        {
            // Binding to port 0 makes the system pick a free loopback port, which is read from
            // LocalEndpoint and released for StubServer to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Server = new StubServer(port, Path.Combine(Folder, "data"));
            Server.Start();

            TDAUpdateConfig.TDARegPath = @"SOFTWARE\PrileRex\TDA";
            TDAUpdateConfig.CoreExternalId = "6f1c2a7e-3b4d-4e8a-9c21-5d7e8f90a1b2";
            TDAUpdateConfig.UpdaterExternalId = "0b9e4d3c-2a1f-4c6e-8d7b-1e2f3a4b5c6d";
            // Each service gets its own path prefix on the one server, matching the swm/, portal/
            // and update/ routes that StubServer answers.
            TDAUpdateConfig.SwManagementApiBaseUrl = Server.BaseUrl + "swm/";
            TDAUpdateConfig.PortalApiBaseUrl = Server.BaseUrl + "portal/";
            TDAUpdateConfig.UpdateServerUrl = Server.BaseUrl + "update/";
            TDAUpdateConfig.CoreServiceName = "TDACoreService";
            TDAUpdateConfig.CoreDriverName = "TDACoreDriver";

            // Putting the stubs folder first on PATH makes programs started by name resolve to the
            // ones there before system tools of the same name.
            var stubs = Path.GetFullPath(Path.Combine(Folder, "../../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // The state folder is named by the port, so runs using different ports keep separate
            // service lists.
            Environment.SetEnvironmentVariable("SC_STATE_DIR", Path.Combine(Path.GetTempPath(), "sc-state-" + port));
        }

        public static void Reset()
        {
            // With false, DeleteSubKeyTree does not throw when the key is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(TDAUpdateConfig.TDARegPath, false);
            // SC_STATE_DIR is absolute, and Path.Combine returns an absolute second part
            // unchanged, so this loop also deletes the temp state folder.
            foreach (var folder in new[] { "Cache", "Core", "Viewer", Environment.GetEnvironmentVariable("SC_STATE_DIR") })
            {
                if (Directory.Exists(Path.Combine(Folder, folder)))
                {
                    Directory.Delete(Path.Combine(Folder, folder), true);
                }
            }
        }

        /// <summary>
        /// Starts a Worker with fresh static flags and returns what Start returned and the steps it reported,
        /// each as text, then "Success" or the failure message.
        /// </summary>
        public static async Task<(bool Result, Dictionary<string, string> Steps)> Start(Options options)
        {
            // Worker keeps these flags in static fields, so without this reset a previous run's
            // values would carry into the next one.
            Worker.CoreUpdateNeeded = Worker.CoreUpdateSuccessful = Worker.ModulesUpdateComplete = Worker.ModulesUpdateSuccessful = false;
            Worker.DotNetUpdateNeeded = Worker.DotNetUpdateComplete = Worker.WebViewUpdatedNeeded = Worker.WebViewUpdateComplete = false;
            Worker.AreDependenciesDownloadsComplete = false;

            var texts = new List<string>();
            var steps = new Dictionary<string, string>();
            // The first callback stores a step's text and returns its index as the id. The second
            // maps that id back to the text and records Success or "Failed: " plus the message;
            // the last two callbacks do nothing here.
            var worker = new Worker(options,
                text => { lock (steps) { texts.Add(text); return texts.Count - 1; } },
                (id, success, message) => { lock (steps) { steps[texts[id.Value]] = success ? "Success" : "Failed: " + message; } },
                position => { }, () => { });

            var start = worker.Start();
            // WhenAny returns whichever task ends first, so Assert.Same fails the test when Start
            // takes longer than 120 seconds.
            Assert.Same(start, await Task.WhenAny(start, Task.Delay(TimeSpan.FromSeconds(120))));
            // Steps whose work SwUpdating does not wait for may report just after Start returns.
            for (int c = 0; c < 50 && texts.Count > steps.Count; ++c)
            {
                // At most 50 waits of 100 ms, about five seconds, for steps that have started but
                // not yet reported.
                await Task.Delay(100);
            }
            lock (steps)
            {
                // A step that started but never reported fails here, with its text in the message.
                Assert.All(texts, text => Assert.True(steps.ContainsKey(text), text + " was not completed"));
                // A copy is returned, so callbacks arriving later cannot change what the test
                // inspects.
                return (start.Result, new Dictionary<string, string>(steps));
            }
        }

        public static string ReadTDAValue(string name)
        {
            return new CommonOpsManager().ReadFromRegistry(global::TDA.Common.RootRegistryPathEnum.HKEY_LOCAL_MACHINE, TDAUpdateConfig.TDARegPath, name);
        }
    }
}
