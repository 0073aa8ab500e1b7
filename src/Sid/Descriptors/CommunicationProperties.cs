namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// Where a value is on the device. Servlink uses the handle; address and symbol are for other protocols.
    /// </summary>
    public class CommunicationProperties
    {
        private readonly uint? _servlinkHandle;
        private readonly uint? _address;
        private readonly string _symbol;

        public CommunicationProperties(uint? servlinkHandle, uint? address, string symbol)
        {
            _servlinkHandle = servlinkHandle;
            _address = address;
            _symbol = symbol;
        }

        public uint? ServlinkHandle
        {
            get { return _servlinkHandle; }
        }

        public uint? Address
        {
            get { return _address; }
        }

        public string Symbol
        {
            get { return _symbol; }
        }
    }
}
