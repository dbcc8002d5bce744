using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using PrileRex.TDA.Update.Common;
using TDA.Update.Shared;

namespace PrileRex.TDA.Update.Business
{
    public class ModuleManager : ApplicationInstallManager
    {
        /// <summary>
        /// The folder of a module's program, under the exe's folder.
        /// </summary>
        public static string ModuleFolder(ModuleAssignment module)
        {
            return Path.GetDirectoryName(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, new CommonOpsManager().TrimPaths(module.ModCommandLine)));
        }

        /// <summary>
        /// True when the version recorded for the module differs from the assigned one.
        /// </summary>
        public bool DoesAppNeedUpdating(ModuleAssignment module)
        {
            return ReadFromRegistry(TDAUpdateConfig.TDARegPath + @"\Modules", module.ModExternalId.ToString()) != module.ModVersion;
        }

        /// <summary>
        /// True when a dependency file is missing from the module's folder.
        /// </summary>
        public bool DoesAppDependencyNeedUpdating(ModuleAssignment module)
        {
            return module.ModDependencies != null && module.ModDependencies.Keys.Any(d => !File.Exists(Path.Combine(ModuleFolder(module), d)));
        }

        /// <summary>
        /// Downloads the module's package and extracts it over its folder when it needs updating, then records
        /// its version; false when any of it fails.
        /// </summary>
        public bool ProcessModule(ModuleAssignment module)
        {
            try
            {
                if (!DoesAppNeedUpdating(module) && !DoesAppDependencyNeedUpdating(module))
                {
                    logMgr.Info($"Module {module.ModName} {module.ModVersion} is up to date.");
                    return true;
                }

                var package = CacheFile(module.ModPackageUrl, module.ModVersion);
                Download(module.ModPackageUrl, package);

                var folder = ModuleFolder(module);
                using (var archive = ZipFile.OpenRead(package))
                {
                    foreach (var entry in archive.Entries.Where(e => e.Name != ""))
                    {
                        var target = Path.Combine(folder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }

                using (var key = Registry.LocalMachine.CreateSubKey(TDAUpdateConfig.TDARegPath + @"\Modules"))
                {
                    key.SetValue(module.ModExternalId.ToString(), module.ModVersion);
                }
                logMgr.Info($"Module {module.ModName} {module.ModVersion} installed in {folder}");

                if (module.ModExternalId == new Guid(TDAUpdateConfig.CoreExternalId))
                {
                    Worker.CoreUpdateSuccessful = true;
                }
                return true;
            }
            catch (Exception e)
            {
                logMgr.Error(e);
                return false;
            }
        }
    }
}
