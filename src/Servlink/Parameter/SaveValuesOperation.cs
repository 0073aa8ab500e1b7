/*
 * Sends one SaveValues request on the session connection from the constructor and reports the
 * outcome through the finished or failed callback. The connection's AllowSlowReplies setting is
 * captured, switched on for the request, and restored when the reply arrives, when the session is
 * disposed or reconnects, and in Dispose. A session that is lost before the reply is reported as a
 * partial save.
 */
using System;
using Obtanix.DataAccess;
using Obtanix.Servlink.Request;
using Obtanix.Utility;

namespace Obtanix.Servlink.Parameter
{
    public class SaveValuesOperation : IDisposable
    {
        private SaveFinishedDelegate _saveFinishedDelegate;
        private SaveFailedDelegate _saveFailedDelegate;
        private ISession _session;
        private readonly bool _originalAllowSlowReplies;

        public SaveValuesOperation(SaveFinishedDelegate saveFinishedDelegate, SaveFailedDelegate saveFailedDelegate, ISession session)
        {
            _saveFinishedDelegate = saveFinishedDelegate;
            _saveFailedDelegate = saveFailedDelegate;
            _session = session;

            _session.Disposed += ConnectionLost;
            _session.Reconnecting += ConnectionLost;

            // The previous setting must be captured before it is overridden, since every restore
            // path writes this saved value back.
            _originalAllowSlowReplies = _session.Connection.AllowSlowReplies;
            _session.Connection.AllowSlowReplies = true;
            _session.Connection.Send(new SaveValues(SaveValuesReply));
        }

        public void Dispose()
        {
            if (_session.Connection != null)
            {
                _session.Connection.AllowSlowReplies = _originalAllowSlowReplies;
            }
            _session.Disposed -= ConnectionLost;
            _session.Reconnecting -= ConnectionLost;
        }

        private void SaveValuesReply(Request.Request request)
        {
            _session.Connection.AllowSlowReplies = _originalAllowSlowReplies;
            // Only a supported request that failed counts as failure; an unsupported request is
            // reported as finished.
            if (request.IsSupported && !request.DidSucceed)
            {
                _saveFailedDelegate("SaveValuesRequest failed.");
            }
            else
            {
                _saveFinishedDelegate();
            }
        }

        private void ConnectionLost(Obtanix.DataAccess.ISession session)
        {
            // The connection may already be gone when the session is lost, so restoring the
            // setting is skipped then.
            if (_session.Connection != null)
            {
                _session.Connection.AllowSlowReplies = _originalAllowSlowReplies;
            }
            // Unsubscribing here means a disposal following a reconnect does not report the
            // failure a second time.
            _session.Disposed -= ConnectionLost;
            _session.Reconnecting -= ConnectionLost;
            _saveFailedDelegate("Connection with the device was lost.  The device settings were partially saved and " +
                                "may need to be resaved.");
        }
    }
}
