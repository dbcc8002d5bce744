/*
 * Reads each setting from App.config appSettings once, when the class is first used. A missing key
 * leaves its property null, and the public setters let code replace a value for the rest of the
 * process.
 */
using System.Configuration;

namespace PrileRex.TDA.Update.Common
{
    /// <summary>
    /// Settings read from the appSettings of App.config.
    /// </summary>
    public static class TDAUpdateConfig
    {
        public static string TDARegPath { get; set; } = ConfigurationManager.AppSettings["TDARegPath"];

        /// <summary>
        /// ModuleManager passes this to new Guid, so a value that is not a GUID string makes a
        /// module install return false after the files and version are already written.
        /// </summary>
        public static string CoreExternalId { get; set; } = ConfigurationManager.AppSettings["CoreExternalId"];

        public static string UpdaterExternalId { get; set; } = ConfigurationManager.AppSettings["UpdaterExternalId"];

        public static string SwManagementApiBaseUrl { get; set; } = ConfigurationManager.AppSettings["SwManagementApiBaseUrl"];

        public static string PortalApiBaseUrl { get; set; } = ConfigurationManager.AppSettings["PortalApiBaseUrl"];

        public static string UpdateServerUrl { get; set; } = ConfigurationManager.AppSettings["UpdateServerUrl"];

        public static string CoreServiceName { get; set; } = ConfigurationManager.AppSettings["CoreServiceName"];

        public static string CoreDriverName { get; set; } = ConfigurationManager.AppSettings["CoreDriverName"];
    }
}
