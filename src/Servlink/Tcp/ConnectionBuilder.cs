/*
 * Builds a TCP connection to one device on thread-pool work items and passes the results to the
 * synchronizing object. Each CreateConnection, Reconnect or Dispose call increments _attempt. A
 * work item keeps the number it was given and acts only while that number is still the latest and
 * the builder is not disposed. Invoke checks this again on the synchronizing object just before it
 * runs a callback, and it disposes a connection whose attempt has been superseded. Reconnect keeps
 * retrying, reporting WaitingForRetry and then Reconnecting before each try, until a connect
 * succeeds or the attempt is superseded.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using Obtanix.DataAccess.Security;
using Obtanix.Tcp;
using static Obtanix.DataAccess.Status;

namespace Obtanix.Servlink.Tcp
{
    /// <summary>
    /// Builds the TCP connection to one device on a background thread, and builds it again
    /// (retrying until the device answers) when the session asks to reconnect.
    /// </summary>
    internal sealed class ConnectionBuilder : IConnectionBuilder
    {
        /// <summary>
        /// The number of milliseconds Connect waits for the TCP connect before it throws
        /// TimeoutException.
        /// </summary>
        private const int ConnectTimeout = 5000;
        /// <summary>
        /// The number of milliseconds Reconnect sleeps before each try. The loop has no retry limit
        /// and stops only when the attempt is superseded.
        /// </summary>
        private const int RetryInterval = 1000;

        private readonly DeviceIdentifier _deviceId;
        private readonly Action<Exception, string> _connectFailed;
        private readonly ISynchronizeInvoke _synchronizingObject;
        /// <summary>
        /// Volatile, so thread-pool threads and the synchronizing thread see a Dispose at once.
        /// </summary>
        private volatile bool _isDisposed;
        private int _attempt; // each CreateConnection/Reconnect/Dispose starts a new one; an older one stops

        public ConnectionBuilder(DeviceIdentifier deviceId, Action<Exception, string> connectFailed, ISynchronizeInvoke synchronizingObject)
        {
            _deviceId = deviceId;
            _connectFailed = connectFailed;
            _synchronizingObject = synchronizingObject;
        }

        public void Dispose()
        {
            _isDisposed = true;
            // Bumping the counter makes every captured attempt number stale, so pending callbacks
            // are dropped and their connections are disposed when they arrive.
            Interlocked.Increment(ref _attempt);
        }

        /// <summary>
        /// Set only when the credentials callback supplies a non-null value; otherwise it keeps its
        /// earlier value.
        /// </summary>
        public object Credentials { get; private set; }

        public ISynchronizeInvoke SynchronizingObject
        {
            get { return _synchronizingObject; }
        }

        public string ConnectionIdentifier
        {
            get { return _deviceId.Host; }
        }

        public void CreateConnection(Action<IConnection> finished, CredentialsRequiredDelegate credentialsRequired, Action<SessionStatus> statusChanged)
        {
            // Interlocked.Increment returns the new value. For example, if _attempt was 2, this
            // call takes 3, and a work item still running with 2 stops acting.
            int attempt = Interlocked.Increment(ref _attempt);
            ThreadPool.QueueUserWorkItem(delegate
            {
                Connection connection;
                try
                {
                    connection = Connect();
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Unable to connect to " + _deviceId + ": " + e.Message, "Servlink.Tcp");
                    // No connection exists here, so a superseded attempt simply drops the failure
                    // and does not report it.
                    Invoke(attempt, null, delegate { _connectFailed(e, _deviceId.ToString()); });
                    return;
                }
                Invoke(attempt, connection, delegate
                {
                    if (credentialsRequired == null)
                    {
                        finished(connection);
                        return;
                    }
                    // The credentials callback may run much later, so the attempt must still be
                    // current when it runs, or the connection is disposed.
                    credentialsRequired(_deviceId.ToString(), delegate(AccountBasedSecurityCredentials credentials)
                    {
                        if (credentials != null)
                            Credentials = credentials;
                        // Another CreateConnection, Reconnect or Dispose may have run while
                        // credentials were requested. In that case this connection is not handed
                        // out.
                        if (IsCurrent(attempt))
                            finished(connection);
                        else
                            connection.Dispose();
                    });
                });
            });
        }

        public void Reconnect(Action<IConnection> finished, Action<SessionStatus> statusChanged)
        {
            int attempt = Interlocked.Increment(ref _attempt);
            ThreadPool.QueueUserWorkItem(delegate
            {
                while (IsCurrent(attempt))
                {
                    Invoke(attempt, null, delegate { statusChanged(SessionStatus.WaitingForRetry); });
                    // Blocks a thread-pool thread for RetryInterval on every pass of the loop.
                    Thread.Sleep(RetryInterval);
                    // Checked again after the sleep, so no new connect starts once a Dispose or a
                    // newer attempt has happened during the wait.
                    if (!IsCurrent(attempt))
                        return;
                    Invoke(attempt, null, delegate { statusChanged(SessionStatus.Reconnecting); });
                    try
                    {
                        Connection connection = Connect();
                        // The connection is passed along so that Invoke can dispose it if the
                        // attempt is superseded before the callback runs.
                        Invoke(attempt, connection, delegate { finished(connection); });
                        return;
                    }
                    catch (Exception e)
                    {
                        // The failure is only traced, and the loop goes round to wait and try
                        // again.
                        Trace.WriteLine("Reconnect to " + _deviceId + " failed: " + e.Message, "Servlink.Tcp");
                    }
                }
            });
        }

        public void WaitForReconnect(Action<IConnection> finished, Action<SessionStatus> statusChanged)
        {
            // Waiting is the same as reconnecting: the retry loop runs until a connect succeeds or
            // the attempt is superseded.
            Reconnect(finished, statusChanged);
        }

        private Connection Connect()
        {
            var client = new TcpClient();
            try
            {
                // BeginConnect plus WaitOne gives the connect a timeout of ConnectTimeout
                // milliseconds.
                IAsyncResult result = client.BeginConnect(_deviceId.Host, _deviceId.Port, null, null);
                if (!result.AsyncWaitHandle.WaitOne(ConnectTimeout))
                    throw new TimeoutException("No answer from " + _deviceId);
                // EndConnect throws if the connect failed, and the catch below then closes the
                // client.
                client.EndConnect(result);
                return new Connection(client, _synchronizingObject);
            }
            catch
            {
                // Closes the client on any failure, including the timeout, and then rethrows the
                // original exception to the caller.
                client.Close();
                throw;
            }
        }

        private bool IsCurrent(int attempt)
        {
            // True only while the builder is not disposed and no later call has incremented the
            // counter.
            return !_isDisposed && attempt == Volatile.Read(ref _attempt);
        }

        // Runs action on the synchronizing object while the attempt is still current; else drops connection.
        private void Invoke(int attempt, Connection connection, Action action)
        {
            Action checkedAction = delegate
            {
                if (IsCurrent(attempt))
                    action();
                else if (connection != null)
                    connection.Dispose();
            };
            // BeginInvoke only queues checkedAction, so IsCurrent is evaluated when it runs. A
            // Dispose between queuing and running still drops the action.
            _synchronizingObject.BeginInvoke(checkedAction, null);
        }
    }
}
