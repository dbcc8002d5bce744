/*
 * Sends a portal registration code to the portal API as a POST with an empty body and reads back
 * the server URI, access key and server blob. Any refusal or exception is logged and gives null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using PrileRex.TDA.Update.Common;

namespace PrileRex.TDA.Update.PortalRegistrationV1
{
    public class PortalRegistration
    {
        private LogManager logMgr = new LogManager();

        /// <summary>
        /// Applies a registration code at the portal; null when the code is unknown or the call fails.
        /// </summary>
        public async Task<DeviceRegistrationResponse> ApplyRegistrationCode(string code)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // The code is escaped as a single path segment, so characters such as / or ?
                    // in it cannot change the route; for example, a b becomes a%20b.
                    var url = CommonOpsManager.CombineUrl(TDAUpdateConfig.PortalApiBaseUrl, $"v1/RegistrationCodes/{Uri.EscapeDataString(code)}");
                    var response = await client.PostAsync(url, new StringContent(""));
                    if (!response.IsSuccessStatusCode)
                    {
                        logMgr.Error($"Registration code refused by the portal: {response.StatusCode}");
                        return null;
                    }
                    return await response.Content.ReadFromJsonAsync<DeviceRegistrationResponse>();
                }
            }
            catch (Exception e)
            {
                logMgr.Error(e);
                return null;
            }
        }
    }
}
