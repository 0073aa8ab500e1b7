namespace Obtanix.Sid
{
    /// <summary>
    /// How a device keeps written values over a power cycle. Names that mean the same are aliases
    /// (Tcp.ApplicationProtocolFactory and the serial networks' ApplicationProtocolFactory use different names for the same case).
    /// </summary>
    public enum NonVolatileProtocolType
    {
        /// <summary>Nothing to save: the device keeps values by itself or cannot save.</summary>
        None = 0,
        /// <summary>
        /// The aliases share the value 0, so a switch can hold only one case for them.
        /// </summary>
        NotSupported = None,
        Automatic = None,

        /// <summary>Saved with the Servlink SaveValues request.</summary>
        Native = 1,
        /// <summary>
        /// The same value as Native, so it cannot be told apart from it.
        /// </summary>
        Servlink = Native,

        /// <summary>Each non-volatile group saved through the SID's save function; a setting written is then
        /// prepared through the SID's prepare function.</summary>
        ProgramMode = 2,

        /// <summary>Not described (a SID made from the symbol table); handled like ProgramMode by the factories.</summary>
        Undefined = 3
    }
}
