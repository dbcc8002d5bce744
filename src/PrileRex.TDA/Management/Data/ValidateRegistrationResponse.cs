/*
 * Wraps the version policy carried by a registration validation response.
 */
namespace PrileRex.TDA.Management.Data
{
    public class ValidateRegistrationResponse
    {
        public VersionPolicy VersionPolicy { get; set; }
    }
}
