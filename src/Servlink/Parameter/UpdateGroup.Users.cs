/*
 * Tracks who uses which parameters in an update group. Basic parameters share multi-read elements,
 * and an existing element takes a further user when it accepts the parameter. Other parameters are
 * held in UpdateNotificationRegistry, which lists their users and refreshes them through the
 * parameter's own UpdateValue.
 */
using System.Collections.Generic;
using Obtanix.DataAccess;
using Obtanix.Servlink.Request;

namespace Obtanix.Servlink.Parameter
{
    internal partial class UpdateGroup
    {
        /// <summary>
        /// Puts a basic parameter into the group's multi reads (once; a further user joins its element).
        /// </summary>
        public void Add(BasicParameter parameter, object user)
        {
            // The first element whose AddUser accepts the parameter takes the user. Only when none
            // does is a new element made.
            foreach (MultiReadElement multiReadElement in _multiReadElements)
            {
                if (multiReadElement.AddUser(parameter, parameter.ReadValueFinished, user))
                {
                    return;
                }
            }
            _multiReadElements.Add(new MultiReadElement(parameter, parameter.ReadValueFinished, user));
        }

        /// <summary>
        /// The users of a parameter that is not basic: it updates itself with its own requests.
        /// </summary>
        private sealed class UpdateNotificationRegistry
        {
            private readonly IUpdateValue _parameter;
            private readonly List<object> _users = new List<object>();

            public UpdateNotificationRegistry(IUpdateValue parameter, object user)
            {
                _parameter = parameter;
                _users.Add(user);
            }

            public bool IsBeingUsed
            {
                get { return _users.Count > 0; }
            }

            public bool AddUser(IUpdateValue parameter, object user)
            {
                // Matching is by reference, so an equal but distinct parameter object gets its own
                // registry.
                if (!ReferenceEquals(_parameter, parameter))
                {
                    return false;
                }
                // A repeated user is kept once, so a single RemoveUser call frees it.
                if (!_users.Contains(user))
                {
                    _users.Add(user);
                }
                return true;
            }

            public bool RemoveUser(IUpdateValue parameter, object user)
            {
                if (!ReferenceEquals(_parameter, parameter))
                {
                    return false;
                }
                // Returns true even when the user was not listed. IsBeingUsed turns false once the
                // last user is removed.
                _users.Remove(user);
                return true;
            }

            public void UpdateValue(int priority)
            {
                _parameter.UpdateValue(priority);
            }
        }
    }
}
