namespace Obtanix.Sid
{
    /// <summary>
    /// XCP settings of a SID. Servlink devices have none; the type exists for ServlinkSidDocument's property.
    /// </summary>
    public sealed class XcpApplicationProtocolConfiguration
    {
    }
}
