namespace PrileRex.TDA.Update.PortalRegistrationV1
{
    /// <summary>
    /// What the portal returns for a registration code.
    /// </summary>
    public class DeviceRegistrationResponse
    {
        public string URI { get; set; }

        public string AccessKeyRegistrationKey { get; set; }

        public string ServerBlob { get; set; }
    }
}
