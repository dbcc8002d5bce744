/*
 * Carries registration data bytes and an access key string for validation.
 */
namespace PrileRex.TDA.Management.Data
{
    public class ValidateRegistrationRequest
    {
        public byte[] PortalRegistrationData { get; set; }

        public string AccessKeyRegistrationKey { get; set; }
    }
}
