namespace PrileRex.TDA.Registration
{
    /// <summary>
    /// The registration saved for the core service, encrypted with Key.
    /// </summary>
    public class RegistrationData
    {
        public string Uri { get; set; }

        public string AccessKeyRegistrationKey { get; set; }

        public byte[] PortalRegistrationData { get; set; }

        /// <summary>
        /// The AES-256 key that the core service shares to read the saved registration back.
        /// </summary>
        public static byte[] Key { get; } =
        {
            0xA7, 0x9C, 0x7D, 0x2E, 0xF1, 0x03, 0x8C, 0xF3, 0x15, 0xB0, 0xB7, 0xC9, 0x96, 0x19, 0x1A, 0x34,
            0xEC, 0xAE, 0x42, 0xE9, 0xF1, 0xA8, 0x3E, 0xB6, 0x51, 0x95, 0xA1, 0xB3, 0x4C, 0xE7, 0x7A, 0xDC
        };
    }
}
