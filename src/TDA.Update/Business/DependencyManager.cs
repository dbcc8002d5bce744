using System.IO;
using System.Linq;
using TDA.Update.Shared;

namespace PrileRex.TDA.Update.Business
{
    public class DependencyManager : ApplicationInstallManager
    {
        /// <summary>
        /// Downloads every dependency file that is missing from its module's folder; a failed download throws.
        /// </summary>
        public bool GetPackageDependencies(ApiSwAssignments swAssignments)
        {
            foreach (var module in swAssignments.Modules.Where(m => m.ModDependencies != null))
            {
                var folder = ModuleManager.ModuleFolder(module);
                foreach (var dependency in module.ModDependencies.Where(d => !File.Exists(Path.Combine(folder, d.Key))))
                {
                    Download(dependency.Value, Path.Combine(folder, dependency.Key));
                }
            }
            return true;
        }
    }
}
