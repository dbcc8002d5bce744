/*
 * Installs the assigned .NET desktop runtime only when the registry does not already list it. When
 * it is missing, it sets the Worker's flag first and then runs a quiet install through the
 * inherited download-and-run path.
 */
using System.Linq;
using Microsoft.Win32;
using TDA.Update.Shared;

namespace PrileRex.TDA.Update.Business
{
    public class DotNetManager : ApplicationInstallManager
    {
        private const string _sharedFxKey = @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App";

        /// <summary>
        /// Installs the assigned .NET desktop runtime when that version is not installed.
        /// </summary>
        public void ProcessDotNet(ApiSwAssignments swAssignments)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(_sharedFxKey))
            {
                // Each installed version is a value name under the key and is matched by exact
                // string. A missing key counts as not installed.
                if (key != null && key.GetValueNames().Contains(swAssignments.DotNetVersion))
                {
                    logMgr.Info($".NET {swAssignments.DotNetVersion} is installed.");
                    return;
                }
            }

            Worker.DotNetUpdateNeeded = true;
            Install(swAssignments.DotNetInstallerUrl, swAssignments.PackageVersion, "/install /quiet /norestart");
        }
    }
}
