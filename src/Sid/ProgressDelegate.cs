namespace Obtanix.Sid
{
    /// <summary>
    /// Reports progress: count items of total done. Returns true to cancel.
    /// (In Obtanix.Sid rather than Obtanix.Utility: ServlinkSidDocument.cs imports only Obtanix.Sid.)
    /// </summary>
    public delegate bool ProgressDelegate(uint total, int count);
}
