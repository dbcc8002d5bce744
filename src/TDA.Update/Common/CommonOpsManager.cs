/*
 * Gathers the machine-level operations of the updater: values under the configured HKLM key,
 * pruning the download cache, the program path of a module command line, service and driver
 * control through sc, and the encrypted registration token. Service control runs sc synchronously
 * and then polls its query output after asynchronous delays until the wanted state appears.
 * CacheFolder is shared with the install managers, which put each download under
 * CacheFolder\version, so the cleanup methods here remove what they cached.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using PrileRex.TDA.Registration;
using TDA.Common;

namespace PrileRex.TDA.Update.Common
{
    /// <summary>
    /// Registry, cache, path and Windows service operations shared by the Worker and the managers.
    /// </summary>
    public class CommonOpsManager
    {
        /// <summary>
        /// Each version's downloads sit in a subfolder named after that version, under Cache beside
        /// the exe.
        /// </summary>
        public static readonly string CacheFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache");

        private LogManager logMgr = new LogManager();

        /// <summary>
        /// Opens the hive in the default view for the process bitness, so a 32-bit process sees the
        /// redirected 32-bit view. Returns null when the key or the value is missing.
        /// </summary>
        public string ReadFromRegistry(RootRegistryPathEnum root, string path, string name)
        {
            using (var baseKey = RegistryKey.OpenBaseKey((RegistryHive)root, RegistryView.Default))
            using (var key = baseKey.OpenSubKey(path))
            {
                return key?.GetValue(name)?.ToString();
            }
        }

        public void WriteTDAVersionToRegistry(string version)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(TDAUpdateConfig.TDARegPath))
            {
                key.SetValue("TDAVersion", version);
            }
        }

        /// <summary>
        /// Deletes every cache folder but the one of the TDA version in the registry.
        /// </summary>
        public void CleanCacheItems()
        {
            if (!Directory.Exists(CacheFolder))
            {
                return;
            }

            // When no version is recorded, current is null, no folder name matches it, and every
            // cache folder is deleted.
            var current = ReadFromRegistry(RootRegistryPathEnum.HKEY_LOCAL_MACHINE, TDAUpdateConfig.TDARegPath, "TDAVersion");
            foreach (var folder in new DirectoryInfo(CacheFolder).GetDirectories().Where(d => d.Name != current))
            {
                logMgr.Info($"Removing cache folder {folder.Name}");
                folder.Delete(true);
            }
        }

        /// <summary>
        /// The program path of a command line, without quotes, arguments or leading separators.
        /// </summary>
        public string TrimPaths(string commandLine)
        {
            var line = commandLine.Trim();
            string path;
            // A quoted command line yields the text between the first pair of quotes. For example,
            // "\Mod A\run.exe" -x gives Mod A\run.exe once the leading backslash is trimmed. An
            // unmatched quote keeps the rest of the line.
            if (line.StartsWith("\""))
            {
                var end = line.IndexOf('"', 1);
                path = end > 0 ? line.Substring(1, end - 1) : line.Substring(1);
            }
            else
            {
                // Without quotes the path ends at the first space, so an unquoted path containing
                // a space is cut there.
                var space = line.IndexOf(' ');
                path = space > 0 ? line.Substring(0, space) : line;
            }
            // Leading separators are removed so that Path.Combine treats the result as relative to
            // the exe's folder rather than as a rooted path.
            return path.TrimStart('\\', '/');
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Stops and deletes the core service and driver, then deletes the cache and the TDA registry key;
        /// removeAll deletes the Registration subkey too. False when a step fails.
        /// </summary>
        public bool CompleteUninstall(bool removeAll)
        {
            // The service and the driver are each stopped before deletion. A failed delete is
            // logged and makes the result false, but the remaining steps still run.
            var succeeded = true;
            foreach (var name in new[] { TDAUpdateConfig.CoreServiceName, TDAUpdateConfig.CoreDriverName })
            {
                StopAndWait(name).GetAwaiter().GetResult();
                if (Sc("delete", name, out var output) != 0)
                {
                    logMgr.Error($"Unable to delete {name}: {output}");
                    succeeded = false;
                }
            }

            try
            {
                if (Directory.Exists(CacheFolder))
                {
                    Directory.Delete(CacheFolder, true);
                }

                using (var key = Registry.LocalMachine.OpenSubKey(TDAUpdateConfig.TDARegPath, true))
                {
                    // Without removeAll the TDA key itself stays, keeping only its Registration
                    // subkey; every other subkey and every value is deleted.
                    if (key != null && !removeAll)
                    {
                        foreach (var subKey in key.GetSubKeyNames().Where(s => s != "Registration"))
                        {
                            key.DeleteSubKeyTree(subKey);
                        }
                        foreach (var value in key.GetValueNames())
                        {
                            key.DeleteValue(value);
                        }
                    }
                }
                if (removeAll)
                {
                    // Passing false for throwOnMissingSubKey means a key that is already gone is
                    // not an error.
                    Registry.LocalMachine.DeleteSubKeyTree(TDAUpdateConfig.TDARegPath, false);
                }
            }
            catch (Exception e)
            {
                logMgr.Error(e);
                succeeded = false;
            }
            return succeeded;
        }

        public Task CoreWindowsServiceStop()
        {
            return StopAndWait(TDAUpdateConfig.CoreServiceName);
        }

        public Task CoreWindowsServiceStart()
        {
            return StartAndWait(TDAUpdateConfig.CoreServiceName);
        }

        public Task CoreWindowsDriverStop()
        {
            return StopAndWait(TDAUpdateConfig.CoreDriverName);
        }

        public Task CoreWindowsDriverStart()
        {
            return StartAndWait(TDAUpdateConfig.CoreDriverName);
        }

        public bool CoreWindowsServiceIsRunning()
        {
            // The exit code is ignored and only the text decides, so the result is true just when
            // the query output contains RUNNING.
            Sc("query", TDAUpdateConfig.CoreServiceName, out var output);
            return output.Contains("RUNNING");
        }

        /// <summary>
        /// Saves the registration token as value Data of HKLM\keyPath; when not silent, asks before a different
        /// registration already stored is replaced.
        /// </summary>
        public Task<bool> SaveRegistrationData(string keyPath, string token, bool isSilent)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                var stored = key.GetValue("Data") as string;
                // The prompt appears only when questions are allowed, a value is already stored,
                // and the two tokens decrypt to different text. A token that fails to decrypt
                // reads as null, so two unreadable tokens count as equal and are replaced without
                // asking.
                if (!isSilent && stored != null && ReadToken(stored) != ReadToken(token)
                    && MessageBox.Show("This machine is already registered. Replace the stored registration?", "TDA Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    logMgr.Info("The stored registration was kept.");
                    return Task.FromResult(false);
                }

                key.SetValue("Data", token);
                return Task.FromResult(true);
            }
        }

        public static string CombineUrl(string baseUrl, string relative)
        {
            // Exactly one slash joins the parts; for example, base api/ and relative /v1/x give
            // api/v1/x.
            return baseUrl.TrimEnd('/') + "/" + relative.TrimStart('/');
        }

        private static string ReadToken(string token)
        {
            try
            {
                // The token is base64 of ciphertext under RegistrationData.Key. Bad base64 or a
                // failed decryption gives null instead of an exception.
                return Encryption.AesCreate(RegistrationData.Key).SymDecryptToString(Convert.FromBase64String(token));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private Task StopAndWait(string name)
        {
            return RunAndWait("stop", name, "STOPPED");
        }

        private Task StartAndWait(string name)
        {
            return RunAndWait("start", name, "RUNNING");
        }

        /// <summary>
        /// Runs sc with the command, then queries for up to 10 seconds until the state is reached or the
        /// service is unknown.
        /// </summary>
        private async Task RunAndWait(string command, string name, string state)
        {
            Sc(command, name, out var output);
            logMgr.Info($"sc {command} {name}: {output.Trim()}");
            // Forty polls 250 ms apart make up the 10 seconds. A query with a nonzero exit code
            // ends the wait, and reaching the limit is not reported, so callers cannot tell a
            // timeout from success.
            for (int c = 0; c < 40 && Sc("query", name, out output) == 0 && !output.Contains(state); ++c)
            {
                // ConfigureAwait(false) lets the remaining polls continue on the thread pool, so
                // the blocking GetResult in CompleteUninstall does not wait on a captured UI
                // context.
                await Task.Delay(250).ConfigureAwait(false);
            }
        }

        private static int Sc(string command, string name, out string output)
        {
            var startInfo = new ProcessStartInfo("sc", $"{command} {name}") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (var process = Process.Start(startInfo))
            {
                // The output is read to the end before WaitForExit, so a full output pipe cannot
                // block sc.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
