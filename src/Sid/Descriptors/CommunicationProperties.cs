namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// Where a value is on the device. Servlink uses the handle; address and symbol are for other protocols.
    /// </summary>
    public class CommunicationProperties
    {
        private readonly uint? _servlinkHandle;

        public CommunicationProperties(uint? servlinkHandle, uint? address, string symbol)
        {
            _servlinkHandle = servlinkHandle;
        }

        public uint? ServlinkHandle
        {
            get { return _servlinkHandle; }
        }
    }
}
