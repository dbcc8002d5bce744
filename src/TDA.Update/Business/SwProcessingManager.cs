/*
 * Fetches the software assignments for a package version and release key from the SW management
 * API as JSON. Every failure becomes a logged null, so callers need only a null check.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using PrileRex.TDA.Update.Common;
using TDA.Update.Shared;

namespace PrileRex.TDA.Update.Business
{
    public class SwProcessingManager
    {
        private LogManager logMgr = new LogManager();

        /// <summary>
        /// The SW assignments of a package version and release key; null when none are found or the call fails.
        /// </summary>
        public async Task<ApiSwAssignments> GetSwAssignments(string version, Guid releaseKey)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // CombineUrl leaves exactly one slash between the configured base and the
                    // relative path, whether or not the base ends in one.
                    var response = await client.GetAsync(CommonOpsManager.CombineUrl(TDAUpdateConfig.SwManagementApiBaseUrl, $"SwAssignments/{version}/{releaseKey}"));
                    if (!response.IsSuccessStatusCode)
                    {
                        logMgr.Error($"No SW assignments for {version}: {response.StatusCode}");
                        return null;
                    }
                    return await response.Content.ReadFromJsonAsync<ApiSwAssignments>();
                }
            }
            catch (Exception e)
            {
                // Network errors and JSON that cannot be deserialized both end here and give null,
                // the same as a non-success status.
                logMgr.Error(e);
                return null;
            }
        }
    }
}
