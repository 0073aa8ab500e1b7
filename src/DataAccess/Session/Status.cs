/*
 * Status carries a session state and a progress number as an immutable pair that callers compare
 * by value. Equals and GetHashCode use both fields, so two instances with the same state and
 * progress are equal and hash alike. Description turns the pair into text: only GetSidProgress
 * shows the progress number, and every other state shows its enum name. ToString returns
 * Description. The Is...Status properties group states for callers.
 */
using System;

namespace Obtanix.DataAccess
{
    public interface IProgressIndicator
    {
        string Description { get; }

        /// <summary>Percent done, 0 when the state has no progress.</summary>
        int Progress { get; }
    }

    /// <summary>
    /// A session's state and progress (a value: two equal states compare equal).
    /// </summary>
    public class Status : IProgressIndicator
    {
        public enum SessionStatus
        {
            WaitingForRetry,
            SearchingForNetworks,
            TelephoneUnavailable,
            CallingDevice,
            DisconnectingCall,
            RedirectRequired,
            CallFailed,
            IdentifyingDevice,
            GetSid,
            GetSidProgress,
            Connected,
            Reconnecting,
            Disposed
        }

        private readonly SessionStatus _state;
        private readonly int _progress;

        public Status(SessionStatus state, int progress)
        {
            _state = state;
            _progress = progress;
        }

        public SessionStatus State
        {
            get { return _state; }
        }

        public int Progress
        {
            get { return _progress; }
        }

        public string Description
        {
            // For example, GetSidProgress with progress 40 gives "GetSid 40%", while Connected
            // with progress 40 gives just "Connected".
            get { return _state == SessionStatus.GetSidProgress ? "GetSid " + _progress + "%" : _state.ToString(); }
        }

        /// <summary>Connected, or connected and getting the SID (the SID is supplied in these states).</summary>
        public bool IsConnectedStatus
        {
            // Both GetSid states count as connected here, so a session that is loading its SID
            // still reports itself as connected.
            get { return _state == SessionStatus.Connected || _state == SessionStatus.GetSid || _state == SessionStatus.GetSidProgress; }
        }

        public bool IsDisposedStatus
        {
            get { return _state == SessionStatus.Disposed; }
        }

        public bool IsReconnectingStatus
        {
            get { return _state == SessionStatus.Reconnecting; }
        }

        public override bool Equals(object obj)
        {
            var other = obj as Status;
            // The `as` cast yields null for null or for any object that is not a Status, and the
            // method then returns false.
            return other != null && other._state == _state && other._progress == _progress;
        }

        public override int GetHashCode()
        {
            // Declaration order sets the state's number. For example, CallingDevice is 3, so
            // progress 0 hashes to 3*397 ^ 0 = 1191.
            return ((int)_state * 397) ^ _progress;
        }

        public override string ToString()
        {
            return Description;
        }
    }
}
