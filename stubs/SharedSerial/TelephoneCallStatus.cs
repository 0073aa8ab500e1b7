// Stand-in for the shared serial-port server and its client, which cannot be had here:
// the call states SharedSerialClient reports for a telephone (modem) session.

namespace Obtanix.Servlink.Serial
{
    public enum TelephoneCallStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        RedirectCallRequired,
        CallNotConnected,
        LineDropped,
        Unavailable
    }
}
