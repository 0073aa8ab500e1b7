using System;
using Obtanix.Sid;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// Reads a device's SID file into a file on disk, then parses it.
    /// </summary>
    public interface ISidReader : IDisposable
    {
        event ProgressDelegate ProgressChanged;
        event Action<ISidDocument> Finished;
        event Action<string> Error;

        void IsSidAvailable(Action<bool> isSidAvailableDelegate);

        /// <summary>Reads the SID file into sidFilePath (named after the application id, e.g. "APP.sid").</summary>
        void Read(string sidFilePath);
    }

    /// <summary>
    /// Supplied by the caller: decides where the SID file goes and calls sidReader.Read(path).
    /// </summary>
    public interface ISidDocumentProvider
    {
        void ReadSidFile(ISidReader sidReader, ApplicationIdentifier applicationId);
    }
}
