namespace Obtanix.Sid
{
    /// <summary>
    /// Reports progress: count items of total done. Returns true to cancel.
    /// </summary>
    public delegate bool ProgressDelegate(uint total, int count);
}
