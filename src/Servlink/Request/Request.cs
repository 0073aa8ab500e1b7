using System;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    /// <summary>
    /// This is the base class for one Servlink exchange. The request is the identifier byte
    /// followed by the arguments. The reply is a result code byte, followed by arguments only when
    /// ReplyArgumentsExpected allows.
    /// </summary>
    [Serializable]
	public abstract class Request : IMessageExchange
    {
        /// <summary>
        /// The delegate is handed the request itself, so a callback can cast it back to its
        /// concrete type and read the reply.
        /// </summary>
        public delegate void FinishedDelegate (Request request);

		#region Public delegates, classes and enums

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the QuerySupportedFunctions messages.
		/// </summary>
	    protected const byte QuerySupportedFunctionsId = 1;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the ResetControl messages.
		/// </summary>
	    protected const byte ResetControlId = 16;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the Shutdown messages.
		/// </summary>
	    protected const byte ShutdownId = 17;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the GetRunStatus messages.
		/// </summary>
	    protected const byte GetRunStatusId = 18;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the GetValueHandle messages.
		/// </summary>
	    protected const byte GetValueHandleId = 32;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the GetSymbolTableSize messages.
		/// </summary>
	    protected const byte GetSymbolTableSizeId = 33;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the GetSymbolTable messages.
		/// </summary>
	    protected const byte GetSymbolTableId = 34;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the ReadValue messages.
		/// </summary>
	    protected const byte ReadValueId = 35;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the ReadArray messages.
		/// </summary>
	    protected const byte ReadArrayId = 36;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the WriteValue messages.
		/// </summary>
	    protected const byte WriteValueId = 37;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the SaveValues messages.
		/// </summary>
	    protected const byte SaveValuesId = 38;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the WriteArray messages.
		/// </summary>
	    protected const byte WriteArrayId = 39;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the ReadMultipleValues messages.
		/// </summary>
	    protected const byte ReadMultipleValuesId = 40;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the ReadBytes messages.
		/// </summary>
	    protected const byte ReadBytesId = 43;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the CreateTable messages.
		/// </summary>
	    protected const byte CreateTableId = 48;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the DestroyTable messages.
		/// </summary>
	    protected const byte DestroyTableId = 49;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the AddTableValue message.
		/// </summary>
	    protected const byte AddTableValueId = 50;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the GetTable messages.
		/// </summary>
	    protected const byte GetTableId = 51;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the DestroyAllTables messages.
		/// </summary>
	    protected const byte DestroyAllTablesId = 53;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the BeginProgrammingMode messages.
		/// </summary>
	    protected const byte BeginProgrammingModeId = 68;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the EndProgrammingMode messages.
		/// </summary>
	    protected const byte EndProgrammingModeId = 69;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the WriteToProgramMemory messages.
		/// </summary>
	    protected const byte WriteToProgramMemoryId = 71;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the GetProtocolIdentifier messages.
		/// </summary>
	    protected const byte GetProtocolIdentifierId = 80;

   		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the GetSystemIdentifier messages.
		/// </summary>
	    protected const byte GetSystemIdentifierId = 81;

        /// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the GetControlIdentifier messages.
		/// </summary>
	    protected const byte GetControlIdentifierId = 82;

   		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the GetApplicationIdentifier messages.
		/// </summary>
	    protected const byte GetApplicationIdentifierId = 84;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the GetConfigurationIdentifier messages.
		/// </summary>
	    protected const byte GetConfigurationIdentifierId = 85;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the GetProductIdentifier messages.
		/// </summary>
	    protected const byte GetProductIdentifierId = 87;

		/// <summary>
		/// 	Servlink messages are identified by a byte identifier as the first byte in messages
		/// 	This constant defines that identifier for the SetSecurityLevel messages.
		/// </summary>
	    protected const byte SetSecurityLevelId = 96;

        /// <summary>
        /// Servlink messages are identified by a byte identifier as the first byte in messages
        /// This constant defines that identifier for the AccountSecurityLogin message.
        /// </summary>
        protected const byte AccountSecurityLoginId = 97;

        /// <summary>
        /// Servlink messages are identified by a byte identifier as the first byte in messages
        /// This constant defines that identifier for the QueryAccountSecurityLevel message.
        /// </summary>
        protected const byte QueryAccountSecurityLevelId = 98;

		#endregion

	    #region Public and Protected properties
		#region IMessageExchange Implementation

        /// <summary>
        /// Subscribers are raised after the per-request finished delegate, on the same thread as
        /// ReadReplyFrom.
        /// </summary>
        public event MessageExchangedFinishedDelegate Finished
        {
            add => _finishedMessageExchange += value;
            remove => _finishedMessageExchange -= value;
        }

		#endregion
		#region IMessageExchange Utility Methods

		/// <summary>
		///		Answers if the result indicates success.
		/// </summary>
		/// <returns>
		///		true if the request succeeded.
		/// </returns>
        public bool DidSucceed => _resultCode == SuccessfulResult;

        /// <summary>
        /// This is also true before a reply arrives and after a reply fails to parse, because
        /// NoResult is not UnsupportedResult.
        /// </summary>
        public bool IsSupported => _resultCode != UnsupportedResult;

        public bool IsSecurityLockout => _resultCode == SecurityLockoutResult;

        public int ResultCode => _resultCode;

        /// <summary>
        /// This defaults to false, and subclasses override it.
        /// </summary>
        public virtual bool IsLarge => false;

		/// <summary>
		///		Answers if the message has been aborted.
		/// </summary>
		/// <returns>
		///		true if the message has been aborted (or has finished: its reply is not to be read again).
		/// </returns>
        public bool Aborted => _finished == null;

		/// <summary>
		///		Aborts the message.
		/// </summary>
		public void Abort ()
        {
            _finished = null;
        }

		/// <summary>
		///		Answers if the message is finished.
		/// </summary>
		/// <returns>
		///		true if the message is finished.
		/// </returns>
        public bool IsFinished => _finished == null;

        #endregion

		/// <summary>
		///		Reads the reply.
		/// </summary>
		/// <param name="inStream">
		///     The in stream.
		/// </param>
        public void ReadReplyFrom (DataStream inStream)
        {
			// Any failure while parsing, including in subclass arguments, leaves NoResult.
			// DidSucceed is then false and IsSupported is true.
			try
			{
				// A reply must hold at least the result code byte.
				if (inStream.Length < 1)
					throw new FormatException ("Empty reply");

				// The code is one unsigned byte, 0 to 255, so only the device can produce
				// SecurityLockoutResult or UnsupportedResult.
				_resultCode = inStream.ReadUInt8 ();

				// By default arguments are read only on success. A failure reply carries the
				// result code alone.
				if (ReplyArgumentsExpected (_resultCode))
					ReadReplyArguments (inStream);
			}
			catch (Exception e)
			{
				// This logs the code read before the failure. If the reply was empty, it logs the
				// earlier value, which is -1 for a new request.
				Trace.WriteLine ("Error reading request reply: " + e.Message + ". Reply result code = " + _resultCode, "Servlink");
				_resultCode = NoResult;
			}

            // The field is cleared before the callback runs, so IsFinished and Aborted already
            // answer true inside it.
            FinishedDelegate finished = _finished;
            _finished = null;
            finished (this);
            // The event is raised only when someone has subscribed.
            if (_finishedMessageExchange != null)
                _finishedMessageExchange (this);
		}

		/// <summary>
		/// 	Answers if a follow on reply is expected based on the result
		/// </summary>
		protected virtual bool ReplyArgumentsExpected (int resultCode)
		{
		    // This checks the field rather than the parameter. ReadReplyFrom passes the field, so
		    // the two agree there.
		    return _resultCode == SuccessfulResult;
		}

		/// <summary>
		///		Reads the request's reply arguments reply from the source stream and assigns them to the state of the receiver.
		/// </summary>
		/// <param name="instream">
		///		Source stream.
		/// </param>
		protected virtual void ReadReplyArguments (DataStream instream)
        {
        }

		/// <summary>
		///		Writes the request to the given stream
		/// </summary>
		/// <param name="outStream">
		///		Target stream.
		/// </param>
        public void WriteRequestTo (DataStream outStream)
        {
            // The identifier byte must come first. Subclass arguments follow it directly.
            outStream.WriteUInt8 (Identifier);
            WriteRequestArguments (outStream);
        }

		/// <summary>
		///		Writes the arguments of the request to the given stream.
		/// </summary>
		/// <param name="outStream">
		///		Target stream.
		/// </param>
		protected virtual void WriteRequestArguments (DataStream outStream)
        {
        }

        public override string ToString ()
        {
            // For example, SetSecurityLevel gives "Request96".
            return "Request" + Identifier.ToString ();
        }

        /// <summary>
        /// -1 lies outside the byte range a reply can hold, so it never matches a device result
        /// code.
        /// </summary>
        private const int NoResult = -1;
		internal const int SuccessfulResult = 0;
        protected const int LoginFailure = 1;
        protected const int ExpiredAccount = 2;

        /// <summary>
        /// 0xFE is 254 and 0xFF is 255, the top of the result code range.
        /// </summary>
        protected const int SecurityLockoutResult = 0xFE;
        private const int UnsupportedResult = 0xFF;

        private FinishedDelegate _finished;
        private MessageExchangedFinishedDelegate _finishedMessageExchange;
        /// <summary>
        /// The code stays at NoResult until a reply is read, so DidSucceed is false before then.
        /// </summary>
        private int _resultCode = NoResult;
        #endregion

        /// <summary>
        /// Subclasses return one of the Id constants above. It becomes the first byte on the wire.
        /// </summary>
        protected abstract byte Identifier { get; }

		#region Protected constructors

		/// <summary>
		///		Constructs a request with the given finished delegate.
		/// </summary>
		/// <param name="finished">
		///		The request's finished delegate
		///	</param>
        protected internal Request (FinishedDelegate finished)
        {
            // The request is considered finished or aborted once this delegate is cleared.
            _finished = finished;
        }
        #endregion
    }
}
