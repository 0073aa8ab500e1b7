// Stand-in for the shared serial-port server and its client, which cannot be had here:
// the diagnostic events SharedSerialClient reports about its serial link.

namespace Obtanix.Servlink.Serial
{
    public enum DiagnosticEventEnum
    {
        /// <summary>An exchange timed out and its request was sent again.</summary>
        Resend,
        /// <summary>A frame arrived with a bad CRC.</summary>
        CorruptCount,
        /// <summary>The device asked for a resend (it saw a bad CRC).</summary>
        DeviceInitiatedResend,
        /// <summary>A frame could not be parsed (too short, unknown kind).</summary>
        FramingErrorCount,
        /// <summary>Free text about the link (connect rounds, port errors).</summary>
        Debug
    }
}
