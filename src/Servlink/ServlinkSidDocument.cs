/*
 * Builds an ISidDocument for a connected Servlink device by reading the device's parameter symbol
 * table through a chain of asynchronous requests. CreateSidFromSymbolTable constructs the
 * instance, and the constructor sends GetSymbolTableSize. The size reply starts the GetSymbolTable
 * requests; each reply adds its descriptors and sends the next request from the following index,
 * until the number of entries read reaches the size. The document reaches the caller only through
 * the finished delegate, and failures arrive through the error delegate. Apart from the parameter
 * descriptors and the application identifier, the ISidDocument members return fixed empty, null or
 * constant values.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Obtanix.Servlink.Request;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Servlink
{
    public class ServlinkSidDocument : ISidDocument, System.IDisposable
    {
        private ServlinkSidDocument(ISession session, ProgressDelegate progressDelegate,
                                    ReadSymbolTableFinished finishedDelegate, ReadSymbolTableError errorDelegate)
        {
            _session = session;
            _progressDelegate = progressDelegate;
            _finishedDelegate = finishedDelegate;
            _errorDelegate = errorDelegate;

            // Read once here; it backs Identifier, ApplicationDescription and Specification.
            _appId = _session.ApplicationId;

            _getSymbolTableSizeRequest =
                new GetSymbolTableSize(OnGetSymbolTableSizeReply);

            // CreateSidFromSymbolTable does not keep or return this instance, so the document
            // reaches the caller only through the finished delegate.
            _session.Connection.Send(_getSymbolTableSizeRequest);
        }

        /// <summary>
        /// Aborts whichever request is still pending and clears the finished and progress delegates
        /// and the session, so a later SignalReadTableFinished does nothing. The error delegate is
        /// left as it is.
        /// </summary>
        public void Dispose()
        {
            if (_getSymbolTableSizeRequest != null)
            {
                _getSymbolTableSizeRequest.Abort();
                _getSymbolTableSizeRequest = null;
            }
            if (_getSymbolTableRequest != null)
            {
                _getSymbolTableRequest.Abort();
                _getSymbolTableRequest = null;
            }

            _finishedDelegate = null;
            _progressDelegate = null;
            _session = null;
        }

        public static void CreateSidFromSymbolTable(ISession session, ProgressDelegate progressDelegate,
                                                    ReadSymbolTableFinished finishedDelegate,
                                                    ReadSymbolTableError errorDelegate)
        {
            // The constructor sends the first request over session.Connection at once, so an
            // unconnected session is rejected here before any request goes out.
            if (!session.IsConnected)
            {
                throw new System.ArgumentException("Session not connected.");
            }

            new ServlinkSidDocument(session, progressDelegate, finishedDelegate, errorDelegate);
        }

        /// <summary>
        /// This and the other descriptor dictionaries, except ParameterDescriptors, all return the
        /// same shared empty Hashtable instance.
        /// </summary>
        public IDictionary BitVectorEventDescriptors
        {
            get { return _emptyHashTable; }
        }

        public IDictionary EnumerationDescriptors
        {
            get { return _emptyHashTable; }
        }

        public IDictionary EventStatusDescriptors
        {
            get { return _emptyHashTable; }
        }

        public NonVolatileProtocolType NonVolatileProtocol
        {
            get { return NonVolatileProtocolType.Undefined; }
        }

        public XcpApplicationProtocolConfiguration XcpApplicationProtocolConfiguration
        {
            get { return null; }
        }

        public IDictionary LookupTableDescriptors
        {
            get { return _emptyHashTable; }
        }

        public ApplicationIdentifier Identifier
        {
            get { return _appId; }
        }

        public IDictionary FunctionDescriptors
        {
            get { return _emptyHashTable; }
        }

        public string ApplicationDescription
        {
            get { return _appId.ToString(); }
        }

        public string Specification
        {
            get { return _appId.ToString(); }
        }

        public IDictionary ParameterDescriptors
        {
            get { return _parameterDescriptors; }
        }

        public FunctionDescriptor NonVolatileGroupPrepareFunction
        {
            get { return null; }
        }

        public uint? IdentifierAddress
        {
            get { return null; }
        }

        public IDictionary ArrayDescriptors
        {
            get { return _emptyHashTable; }
        }

        public SecurityDescriptor SecurityDescriptor
        {
            get { return null; }
        }

        public bool SupportsSecurity
        {
            get { return false; }
        }

        public IDictionary LogicManagerDescriptors
        {
            get { return _emptyHashTable; }
        }

        /// <summary>
        /// Unlike the other empty collections, a new empty dictionary is created on each call.
        /// </summary>
        public Dictionary<ParameterName, StructureParameterDescriptor> StructureParameterDescriptors
        {
            get { return new Dictionary<ParameterName, StructureParameterDescriptor>(); }
        }

        /// <summary>
        /// This and IsMostSignificantByteFirst throw NotSupportedException instead of returning a
        /// default value.
        /// </summary>
        public uint[] NonVolatileGroupIds
        {
            get { throw new System.NotSupportedException(); }
        }

        public bool IsMostSignificantByteFirst
        {
            get { throw new System.NotSupportedException(); }
        }

        public IDictionary GroupDescriptors
        {
            get { return _emptyHashTable; }
        }

        public bool SupportsGroups
        {
            get { return false; }
        }

        public IFunctionDescriptor NonVolatileGroupSaveFunction
        {
            get { return null; }
        }

        public bool StrictSpecificationCompatibility
        {
            get { return false; }
        }

        public bool AllowSettingsGroupCombinations
        {
            get { return true; }
        }

        public bool EnforceStrictSettingsConversion
        {
            get { return true; }
        }

        public bool AllowPartialSettingsCreation
        {
            get { return false; }
        }

        public bool AllowSettingsCreationFromDefaultValues
        {
            get { return false; }
        }

        /// <summary>
        /// On failure it reports an error and returns without clearing the size request. A size of
        /// zero finishes at once with empty ParameterDescriptors. Otherwise it reports progress as
        /// 0 of size, and sends the first table request from index 0 only if the progress delegate
        /// does not ask to cancel. Cancelling here raises neither the finished nor the error
        /// delegate.
        /// </summary>
        private void OnGetSymbolTableSizeReply(Request.Request request)
        {
            if (_getSymbolTableSizeRequest.DidSucceed)
            {
                _symbolTableSize = _getSymbolTableSizeRequest.Size;
            }
            else
            {
                Trace.WriteLine("GetSymbolTableSize failed. Result code: " + request.ResultCode, "Servlink");
                SignalReadTableError("GetSymbolTableSize request failed.");
                return;
            }

            _getSymbolTableSizeRequest = null;

            if (_symbolTableSize == 0)
            {
                SignalReadTableFinished();
                return;
            }

            if (!SignalProgress(0))
            {
                SendGetSymbolTableRequest(0);
            }
        }

        /// <summary>
        /// Each call replaces _getSymbolTableRequest, which OnGetSymbolTableReply reads to get the
        /// reply's descriptors and begin index.
        /// </summary>
        private void SendGetSymbolTableRequest(uint beginIndex)
        {
            _getSymbolTableRequest = new GetSymbolTable(beginIndex, uint.MaxValue,
                                                        OnGetSymbolTableReply);
            _session.Connection.Send(_getSymbolTableRequest);
        }

        /// <summary>
        /// An entry whose name is already present goes to the duplicates list and does not replace
        /// the first entry. Progress is reported after each entry, and a true return stops here
        /// with no further request and no finished call.
        /// </summary>
        private void OnGetSymbolTableReply(Request.Request request)
        {
            if (_getSymbolTableRequest.DidSucceed)
            {
                uint readCount = 0;

                foreach (var descriptor in _getSymbolTableRequest.ParameterDescriptors)
                {
                    readCount++;
                    if (_parameterDescriptors.Contains(descriptor.Name))
                    {
                        _duplicateParameterDescriptors.Add(descriptor);
                    }
                    else
                    {
                        _parameterDescriptors.Add(descriptor.Name, descriptor);
                    }
                    if (SignalProgress(_parameterDescriptors.Count + _duplicateParameterDescriptors.Count))
                    {
                        return;
                    }
                }

                // An empty reply still moves the next begin index forward by one, so the same
                // index is not requested again forever; the known count stays unchanged.
                if (readCount == 0)
                {
                    Trace.WriteLine("Empty symbol table entry read from device. " + _getSymbolTableRequest.BeginIndex,
                                    "Servlink");
                    readCount++;
                }

                // Duplicates count toward the total so that it can reach the device's table size.
                // Example: with size 5, a first reply from index 0 holding 3 entries makes the
                // next request start at 3, and a reply of 2 more brings the total to 5 and
                // finishes.
                var knownParametersCount = _parameterDescriptors.Count + _duplicateParameterDescriptors.Count;

                if (knownParametersCount >= _symbolTableSize)
                {
                    // No more symbol table entries - return the symbol list
                    _getSymbolTableRequest = null;
                    SignalReadTableFinished();
                    return;
                }

                // Ask for the next list starting after the entries read so far
                SendGetSymbolTableRequest(_getSymbolTableRequest.BeginIndex + readCount);
            }
            else
            {
                Trace.WriteLine("GetSymbolTable failed. Result code: " + request.ResultCode, "Servlink");
                SignalReadTableError("GetSymbolTable request failed.");
            }
        }

        /// <summary>
        /// True means cancel. With no progress delegate the result is always false, so reading runs
        /// to the end.
        /// </summary>
        private bool SignalProgress(int count)
        {
            return (_progressDelegate != null) && _progressDelegate(_symbolTableSize, count);
        }

        /// <summary>
        /// The delegate is cleared after its call, so finished is raised at most once, with one
        /// warning line for each duplicate.
        /// </summary>
        private void SignalReadTableFinished()
        {
            if (_finishedDelegate != null)
            {
                var warningList = new List<string>();

                foreach (var descriptor in _duplicateParameterDescriptors)
                {
                    warningList.Add("Duplicate symbol table entry ignored: " + descriptor.Name);
                }
                _finishedDelegate(this, warningList);
                _finishedDelegate = null;
            }
        }

        /// <summary>
        /// Also raised at most once, because the error delegate is cleared after its call.
        /// </summary>
        private void SignalReadTableError(string errorMsg)
        {
            if (_errorDelegate != null)
            {
                _errorDelegate(errorMsg);
                _errorDelegate = null;
            }
        }

        public delegate void ReadSymbolTableError(string errorMsg);

        public delegate void ReadSymbolTableFinished(ISidDocument sidDocument, List<string> warnings);

        /// <summary>
        /// Keyed by descriptor name; holds only the first descriptor seen for each name.
        /// </summary>
        private IDictionary _parameterDescriptors = new Hashtable();
        private List<ParameterDescriptor> _duplicateParameterDescriptors = new List<ParameterDescriptor>();
        private Hashtable _emptyHashTable = new Hashtable();

        private ISession _session;

        private ProgressDelegate _progressDelegate;
        private ReadSymbolTableFinished _finishedDelegate;
        private ReadSymbolTableError _errorDelegate;

        private GetSymbolTableSize _getSymbolTableSizeRequest;
        private GetSymbolTable _getSymbolTableRequest;
        private uint _symbolTableSize;
        private readonly ApplicationIdentifier _appId;
    }
}
