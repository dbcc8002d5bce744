/*
 * Compares the WebView2 version recorded under the EdgeUpdate client key with the assigned one.
 * When they differ, it flags the Worker and silently runs the downloaded installer.
 */
using TDA.Update.Shared;

namespace PrileRex.TDA.Update.Business
{
    public class WebViewManager : ApplicationInstallManager
    {
        private const string _clientKey = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        /// <summary>
        /// Installs the assigned WebView2 runtime when that version is not installed.
        /// </summary>
        public void ProcessWebView(ApiSwAssignments swAssignments)
        {
            // A missing key or pv value reads as null, so the install runs whenever a version is
            // assigned.
            if (ReadFromRegistry(_clientKey, "pv") == swAssignments.WebViewVersion)
            {
                logMgr.Info($"WebView2 {swAssignments.WebViewVersion} is installed.");
                return;
            }

            Worker.WebViewUpdatedNeeded = true;
            Install(swAssignments.WebViewInstallerUrl, swAssignments.PackageVersion, "/silent /install");
        }
    }
}
