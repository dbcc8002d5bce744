using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using PrileRex.TDA.Update.Common;
using TDA.Common;

namespace PrileRex.TDA.Update.Business
{
    /// <summary>
    /// Downloads files with progress reporting and runs installers.
    /// </summary>
    public class ApplicationInstallManager
    {
        /// <summary>
        /// Percentage of the current download; null when its length is unknown.
        /// </summary>
        public static event Action<double?> ProgressChanged;

        protected LogManager logMgr = new LogManager();

        /// <summary>
        /// Downloads the URL into the file; a failed download throws.
        /// </summary>
        public void Download(string url, string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            logMgr.Info($"Downloading {url} to {file}");

            using (var client = new HttpClient())
            using (var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                var length = response.Content.Headers.ContentLength;
                using (var source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var target = File.Create(file))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        target.Write(buffer, 0, read);
                        received += read;
                        ProgressChanged?.Invoke(length > 0 ? received * 100.0 / length : null);
                    }
                }
            }
        }

        /// <summary>
        /// Runs an installer and throws when its exit code is not 0.
        /// </summary>
        public void RunInstaller(string file, string arguments)
        {
            logMgr.Info($"Running {file} {arguments}");
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception($"{Path.GetFileName(file)} failed with exit code {process.ExitCode}");
                }
            }
        }

        /// <summary>
        /// The file that a download is kept in, in the cache folder of a version.
        /// </summary>
        protected static string CacheFile(string url, string version)
        {
            return Path.Combine(CommonOpsManager.CacheFolder, version, Path.GetFileName(new Uri(url).LocalPath));
        }

        /// <summary>
        /// Downloads an installer into the cache folder of the package version and runs it.
        /// </summary>
        protected void Install(string url, string packageVersion, string arguments)
        {
            var file = CacheFile(url, packageVersion);
            Download(url, file);
            RunInstaller(file, arguments);
        }

        protected string ReadFromRegistry(string path, string name)
        {
            return new CommonOpsManager().ReadFromRegistry(RootRegistryPathEnum.HKEY_LOCAL_MACHINE, path, name);
        }
    }
}
