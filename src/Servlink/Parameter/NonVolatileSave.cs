/*
 * Saves a list of groups in turn by invoking a save function once per group id, choosing the
 * writer class from the function descriptor's type. Each writer's finish callback starts the next
 * group, so only one save runs at a time, and after the last group the finish delegate is called.
 * A writer failure, or the session being disposed or reconnecting, detaches the session handlers
 * and reports failure, and no further groups are started.
 */
using System;
using Obtanix.DataAccess;
using System.ComponentModel;
using Obtanix.Sid.Descriptors;
using Obtanix.Sid;
using System.Globalization;
using Obtanix.Servlink.Request;

namespace Obtanix.Servlink.Parameter
{
    using ISession = Obtanix.DataAccess.ISession;
    /// <summary>
    /// Calls the save function.  Save functions are not psuedo parameters.
    /// </summary>
    internal class NonVolatileSave : IDisposable
    {
        private readonly uint[] _groupIds;
        /// <summary>
        /// Starts at -1 so the first SaveNextGroup call, from the constructor, moves to index 0.
        /// </summary>
        private int _currentlySavingGroupIdIndex = -1;
        private SaveFinishedDelegate _saveFinishedDelegate;
        private SaveFailedDelegate _saveFailedDelegate;
        private IDisposable _functionWrite;
        private IFunctionDescriptor _functionDescriptor;
        private IParameterDocument _paramDocument;
        private ISynchronizeInvoke _synchronizeObject;
        private ISession _session;
        private const int READY_VALUE = 0;

        public NonVolatileSave(IFunctionDescriptor functionDescriptor, uint[] groupIds, SaveFinishedDelegate saveFinishedDelegate,
                                SaveFailedDelegate saveFailedDelegate, IParameterDocument paramDocument,
                                ISynchronizeInvoke synchronizeObject, ISession session)
        {
            _saveFinishedDelegate = saveFinishedDelegate;
            _saveFailedDelegate = saveFailedDelegate;
            _functionDescriptor = functionDescriptor;
            _groupIds = groupIds;
            _paramDocument = paramDocument;
            _synchronizeObject = synchronizeObject;
            _session = session;

            // Losing the session at any point ends the save with a failure.
            _session.Disposed += ConnectionLost;
            _session.Reconnecting += ConnectionLost;

            // Saving begins during construction; there is no separate start call.
            SaveNextGroup();
        }

        /// <summary>
        /// Destroys all the parameters and unregisters all event handlers.
        /// </summary>
        public void Dispose()
        {
            // Disposes the writer for the group in progress, if any.
            if (_functionWrite != null)
            {
                _functionWrite.Dispose();
                _functionWrite = null;
            }
            ClearListeners();
        }

        private void ClearListeners()
        {
            if (_session != null)
            {
                _session.Disposed -= ConnectionLost;
                _session.Reconnecting -= ConnectionLost;
            }
        }

        private void WriteFailed(string error)
        {
            // Only the session handlers are detached here; the remaining group ids are never
            // saved.
            ClearListeners();
            _saveFailedDelegate(error);
        }

        private void WriteFinished()
        {
            // A finished group leads straight to the next one, so the groups are saved strictly in
            // array order.
            SaveNextGroup();
        }

        private void SaveNextGroup()
        {
            ++_currentlySavingGroupIdIndex;
            // Example: with group ids {3, 7}, the index goes 0 (save 3), 1 (save 7), then 2, which
            // is past the end and reports success; an empty array reports success at once without
            // any write.
            if (_currentlySavingGroupIdIndex >= _groupIds.Length)
            {
                _saveFinishedDelegate();
                return;
            }

            // Each group id is passed as its decimal text; the first two writer types take it as a
            // one-element argument array, while the legacy 2 and 3 writers take it as the invoke
            // value itself.
            if (_functionDescriptor is FunctionDescriptor)
            {
                _functionWrite = new DataAccess.FunctionWrite((FunctionDescriptor)_functionDescriptor,
                                new TextValue[] { new TextValue(_groupIds[_currentlySavingGroupIdIndex].ToString(), CultureInfo.InvariantCulture) },
                                WriteFinished, WriteFailed, _paramDocument, _synchronizeObject);
            }
            else if (_functionDescriptor is LegacyFunction1Descriptor)
            {
                _functionWrite = new LegacyFunction1Write((LegacyFunction1Descriptor)_functionDescriptor,
                                    new TextValue[] { new TextValue(_groupIds[_currentlySavingGroupIdIndex].ToString(), CultureInfo.InvariantCulture) },
                                    WriteFinished, WriteFailed, _paramDocument, _synchronizeObject);
            }
            else if (_functionDescriptor is LegacyFunction2Descriptor)
            {
                _functionWrite = new LegacyFunction2Write((LegacyFunction2Descriptor)_functionDescriptor,
                                    new TextValue(_groupIds[_currentlySavingGroupIdIndex].ToString()),
                                    WriteFinished, WriteFailed, _paramDocument, _synchronizeObject);
            }
            else if (_functionDescriptor is LegacyFunction3Descriptor)
            {
                _functionWrite = new LegacyFunction3Write((LegacyFunction3Descriptor)_functionDescriptor,
                                    new TextValue(_groupIds[_currentlySavingGroupIdIndex].ToString()),
                                    WriteFinished, WriteFailed, _paramDocument, _synchronizeObject);
            }
        }

        private void ConnectionLost(ISession session)
        {
            ClearListeners();
            // The message warns that groups finished before the loss remain saved.
            _saveFailedDelegate("Connection with the device was lost.  The device settings were partially saved and may need to be resaved.");
        }
    }
}
