using System.Collections.Generic;

namespace TDA.Update.Shared
{
    /// <summary>
    /// What the SW management API assigns to a package version: runtimes and modules.
    /// </summary>
    public class ApiSwAssignments
    {
        public string PackageVersion { get; set; }

        public string DotNetVersion { get; set; }

        public string DotNetInstallerUrl { get; set; }

        public string WebViewVersion { get; set; }

        public string WebViewInstallerUrl { get; set; }

        public List<ModuleAssignment> Modules { get; set; }
    }
}
