/*
 * Retrieves the device's SID document over the session's connection as a chain of asynchronous
 * requests, where each reply callback sends the next request. IsSidAvailable probes with a
 * zero-length ReadBytes on handle 0 and, if the device supports it, looks up the "__SID" value
 * handle, which Read later reuses. Read looks up the handle if needed, fetches a zero-length
 * header that gives the size and format, then reads bytes into a file until the advertised count
 * is reached. The finished file is checked against its own name, then Finished or Error is raised
 * once. A reconnect, an error or Dispose during a read removes the partial file.
 */
using System;
using System.IO;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Utility;

namespace Obtanix.Servlink
{
    /// <summary>
    /// Provides the ability to read the SID file from a remote device.
    /// </summary>
    public class SidReader : ISidReader
	{
        /// <summary>
        /// Reported through Error when the session starts reconnecting in the middle of a read.
        /// </summary>
        public const string ConnectionLostErrorMessage = "Connection lost while attempting to retrieve sid file";

        private volatile ProgressDelegate _progressChanged;
        public event ProgressDelegate ProgressChanged
        {
            add { _progressChanged += value; }
            remove { _progressChanged -= value; }
        }

        /// <summary>
        /// _finished and _error are set to null after they fire, so their handlers must be added
        /// again before each read.
        /// </summary>
        private volatile Action<ISidDocument> _finished;
        public event Action<ISidDocument> Finished
        {
            add { _finished += value; }
            remove { _finished -= value; }
        }

        private volatile Action<string> _error;
		public event Action<string> Error
		{
			add { _error += value; }
			remove { _error -= value; }
		}

		readonly ISession _session;
        /// <summary>
        /// Non-empty only while a read is in progress; it is cleared when the read finishes or its
        /// file is deleted, and IsReadingSidFile tests exactly this.
        /// </summary>
        private string _sidFilePath;

        Request.GetValueHandle _getValueHandleRequest;
        Request.ReadBytes _readBytesRequest;
        Stream _sidStream;
        /// <summary>
        /// Total size advertised by the metadata header; _totalBytesRead counts the bytes written
        /// to the stream so far.
        /// </summary>
        uint _bytesAvailable;
        int _totalBytesRead;
        /// <summary>
        /// Cached handle for "__SID"; null makes Read look it up first, and 0 is only used by the
        /// support probe.
        /// </summary>
        private uint? _handle=null;
        private Action<Boolean> _isSidAvailableDelegate;

		public SidReader(ISession session)
		{
			_session = session;
            // Kept for the reader's lifetime so that a reconnect aborts a read in progress;
            // Dispose unsubscribes.
            _session.Reconnecting += SessionReconnecting;
		}

		public void Dispose( )
		{
            _session.Reconnecting -= SessionReconnecting;
			Close( );

            // Only a read that never finished leaves a partial file behind.
            if(IsReadingSidFile)
            {
                DeleteSidFile();
            }
		}

        public void IsSidAvailable(Action<Boolean> isSidAvailableDelegate)
        {
            _isSidAvailableDelegate = isSidAvailableDelegate;
            
            // Handle 0 with a zero-length read is used only to learn whether the device supports
            // ReadBytes at all.
            _handle = 0;
            _totalBytesRead = 0;
            GetMetaDataHeader(OnIsReadBytesSupported);
        }

        private bool IsReadingSidFile
        {
            get { return !String.IsNullOrEmpty(_sidFilePath); }
        }
        private void OnIsReadBytesSupported(Request.Request request)
        {
            _readBytesRequest = null;
            // Clears the probe handle so that a later Read never uses handle 0, even if the lookup
            // below fails.
            _handle = null;
            if (request.IsSupported == false)
            {
                SignalSidAvailability(false);
                return;
            }
            
            SendGetValueHandleRequest(OnIsHandleAvailable);
        }

        private void SendGetValueHandleRequest(Request.Request.FinishedDelegate finished)
        {
            // The reply callback reads ValueHandle back from this field, so only one lookup can be
            // outstanding.
            _getValueHandleRequest = new Request.GetValueHandle("__SID", finished);
            _session.Connection.Send(_getValueHandleRequest);
        }

        private void OnIsHandleAvailable(Request.Request request)
        {
            if (request.DidSucceed)
            {
                // Cached so a following Read can skip the handle lookup.
                _handle = _getValueHandleRequest.ValueHandle;
            }
            _getValueHandleRequest = null;
            SignalSidAvailability(request.DidSucceed);
        }
		public void Read(string sidFilePath)
		{
            _sidFilePath = sidFilePath;
            _totalBytesRead = 0;
            // No cached handle means no successful availability check, so the lookup is chained in
            // front of the header read.
            if (_handle == null)
            {
                SendGetValueHandleRequest(OnGetValueHandleReply);
                return;
            }
            
            GetMetaDataHeader(OnMetaDataHeaderReceived);
		}

        private void OnGetValueHandleReply(Request.Request request)
        {
            if (request.DidSucceed)
            {
                _handle = _getValueHandleRequest.ValueHandle;
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("GetValueHandle failed. Result code: " + request.ResultCode, "Servlink");
                SignalError("GetValueHandle request failed.");
                return;
            }
            _getValueHandleRequest = null;
            
            GetMetaDataHeader(OnMetaDataHeaderReceived);
        }

        private void GetMetaDataHeader(Request.Request.FinishedDelegate finished)
        {
            // Requesting zero bytes from index 0 returns no data, only the metadata:
            // BytesAvailable and DataType.
            SendReadBytesRequest(0, 0, finished);
        }
        

		private void OnMetaDataHeaderReceived(Request.Request request)
        {
            if (!_readBytesRequest.DidSucceed)
            {
                System.Diagnostics.Trace.WriteLine("ReadBytes failed while retrieving metadata. Result code: " + request.ResultCode, "Servlink");
                SignalError("ReadBytes request failed.");
                return;
            }

            _bytesAvailable = _readBytesRequest.BytesAvailable;
            if (!CreateSidStream(_readBytesRequest.DataType))
            {
                return;
            }

            _readBytesRequest = null;
            // The header request is dropped here, and the body is read from index 0.
            ReadSomeBytes(0);
		}

		private void ReadSomeBytes(uint beginIndex)
		{
            // Asks for every remaining byte; if fewer come back, OnReadBytesReply continues from
            // where that reply stopped.
            SendReadBytesRequest(beginIndex, _bytesAvailable - beginIndex, OnReadBytesReply);
        }

        private void SendReadBytesRequest(uint beginIndex, uint desiredCount, Request.Request.FinishedDelegate finished)
        {
            _readBytesRequest = new Request.ReadBytes(_handle.Value,
                                                               beginIndex,
                                                               desiredCount,
															   finished);
		    _session.Connection.Send(_readBytesRequest);
        }
        
		private void OnReadBytesReply(Request.Request request)
		{
            if (!_readBytesRequest.DidSucceed)
            {
                System.Diagnostics.Trace.WriteLine("ReadBytes failed. Result code: " + request.ResultCode, "Servlink");
                SignalError("ReadBytes request failed.");
                return;
            }

            _sidStream.Write(_readBytesRequest.Bytes, 0, _readBytesRequest.Bytes.Length);
            _totalBytesRead += _readBytesRequest.Bytes.Length;
            
            SignalProgress(_totalBytesRead);

            // For example, with 1000 bytes available and a first reply of 400 from index 0, the
            // total is 400, so the next request starts at 400 and asks for 600.
            if (_totalBytesRead < _bytesAvailable)
			{
                uint beginIndex = _readBytesRequest.BeginIndex + (uint)_readBytesRequest.Bytes.Length;
				ReadSomeBytes(beginIndex);
			}
			else
			{
                // Got the entire SID file!
                NotifyAndCleanup();
			}
		}

        private bool CreateSidStream(Request.ReadBytes.DataTypes dataType)
        {
            if (dataType == Request.ReadBytes.DataTypes.GZippedXml)
            {
                // FileMode.Create replaces any existing file at the path.
                Stream fileStream = new FileStream(_sidFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
                _sidStream = new FormattedStream(fileStream, FormattedStream.FormatTypes.GZip, 1);
            }
            else
            {
                // Only gzipped XML is accepted; SignalError also deletes the target path if it
                // exists.
                SignalError("Unsupported SID format stored in device.");
                return false;
            }

            return true;
        }

        private bool SignalProgress(int count)
        {
            return _progressChanged!=null && _progressChanged(_bytesAvailable, count);
        }

		private void NotifyAndCleanup( )
		{
			_readBytesRequest = null;

			// The stream is closed first so the file is complete before SidDocument loads it from
			// its path.
			Close( );
            SidDocument sidDoc = new SidDocument(_sidFilePath);

            try
            {
                ValidateSidFile(sidDoc);
                SignalReadBytesFinished(sidDoc);
            }
            catch(Exception e)
            {
                System.Diagnostics.Trace.WriteLine("SID file retrieved from the device was invalid. " +
                                                   e.Message, "Servlink");
                // ValidateSidFile failures arrive here, and SignalError deletes the rejected file.
                SignalError(e.Message + " See the diagnostic log for more information.");
            }
		}

        private void SignalReadBytesFinished(ISidDocument sidDoc)
        {
            System.Diagnostics.Trace.WriteLine("Finished reading SID document:  " + _sidFilePath);
            // Clearing the path marks the read as done, so Dispose and reconnects no longer delete
            // the file.
            _sidFilePath = null;
            if (_finished != null)
            {
                _finished(sidDoc);

                _finished = null;
            }
        }

		private void SignalError(string errorMsg)
		{
			// The stream is closed before deleting, since the file cannot be removed while it is
			// held open with FileShare.None.
			Close( );
			DeleteSidFile( );

			if (_error != null)
			{
				_error(errorMsg);

				_error = null;
			}
		}

        private void SignalSidAvailability(Boolean isAvailable)
        {
            if (_isSidAvailableDelegate != null)
            {
                _isSidAvailableDelegate(isAvailable);
            }
        }

		private void Close( )
		{
			if (_sidStream != null)
			{
				_sidStream.Close( );
				_sidStream = null;
			}
		}

		private void DeleteSidFile( )
		{
			// The path may already be null here, for which File.Exists returns false.
			if(File.Exists(_sidFilePath))
            {
			    File.Delete(_sidFilePath);
            }
			_sidFilePath = null;
		}

        private void SessionReconnecting(Obtanix.DataAccess.ISession session)
        {
            Close();

            // Nothing to clean up or report unless a read was in progress.
            if (IsReadingSidFile)
            {
                DeleteSidFile();
                SignalError(ConnectionLostErrorMessage);
            }
        }

        private void ValidateSidFile(ISidDocument sidDocument)
        {
            // The expected identifier is rebuilt from the file name and extension that Read was
            // given.
            ApplicationIdentifier filenameBasedIdentifier = ApplicationIdentifier.CreateFromSidFile(
                Path.GetFileNameWithoutExtension(_sidFilePath), Path.GetExtension(_sidFilePath));

            // A mismatch throws, so NotifyAndCleanup reports it through Error instead of Finished.
            if(!filenameBasedIdentifier.Equals(sidDocument.Identifier))
            {
                throw new FormatException("Invalid SID file. SID identifier does not match SID file name.");
            }
        }
    }
}
