/*
 * Posts the stored portal registration data and access key as JSON to the management server's
 * Validate endpoint and returns the deserialized response. Unlike the portal and SW assignment
 * calls, failures here reach the caller as exceptions.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using PrileRex.TDA.Management.Data;

namespace PrileRex.TDA.Update.Common
{
    public static class MgmtServer
    {
        /// <summary>
        /// Asks the management server for the version policy of a registration; a refused registration throws.
        /// </summary>
        public static async Task<ValidateRegistrationResponse> VerifyRegistration(string uri, byte[] portalRegistrationData, string accessKey)
        {
            using (var client = new HttpClient())
            {
                var request = new ValidateRegistrationRequest { PortalRegistrationData = portalRegistrationData, AccessKeyRegistrationKey = accessKey };
                var response = await client.PostAsJsonAsync(CommonOpsManager.CombineUrl(uri, "api/Registration/Validate"), request);
                // A non-success status throws HttpRequestException before the body is read.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<ValidateRegistrationResponse>();
            }
        }
    }
}
