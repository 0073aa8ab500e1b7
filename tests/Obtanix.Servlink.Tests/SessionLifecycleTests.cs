/*
 * Exercises a session's reset, shutdown and run-status requests and its reaction to a lost or
 * replaced device. Watch turns status descriptions and the Connected, DeviceIdentityChanged and
 * Aborted events into strings in a concurrent queue, which tests search while the session keeps
 * working. Call and RunStatus start a request through rig.Run and block the test thread until its
 * callback has fired. StartAgain stops the rig's device and listens with a fresh one on the rig's
 * TCP port, so a test can drop the link and bring it back, possibly with another identity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Serial;
using Obtanix.Sid;
using ServlinkDevice;
using Xunit;

namespace Obtanix.Servlink.Tests
{
    /// <summary>Reset, shutdown and run status; a lost link and another device behind it.</summary>
    public class SessionLifecycleTests
    {
        [Fact]
        public void ResetGivesSuccessOnceTheSessionIsConnectedAgain()
        {
            using (var rig = new Rig())
            {
                ISession session = rig.Connect();
                ConcurrentQueue<string> events = Watch(rig, session);
                // Reset's callback reports Success, and by then the device has already logged
                // closing its links, as the zero wait shows.
                Assert.Equal(SessionRequestResult.Success, Call(rig, session.Reset));
                Assert.True(rig.Device.WaitForLog("Reset: links closed", 0));
                // The event list becomes the assert message, so a failure shows what the session
                // went through.
                Assert.True(Rig.WaitFor(() => events.Contains("Connected True")), string.Join(", ", events));
                Assert.True(session.IsConnected);
                // Reconnecting has to appear before Connected fires with true.
                Assert.True(Before(events, "Reconnecting", "Connected True"));
                Assert.Equal("Success True", RunStatus(rig, session));
            }
        }

        [Fact]
        public void ResetAnswersSuccessWithARequestQueuedBehindIt()
        {
            using (var rig = new Rig())
            {
                ISession session = rig.Connect();
                ConcurrentQueue<string> events = Watch(rig, session);
                // Two rounds on one session: the second shows the first reset left the session
                // able to take another reset with requests around it.
                for (int reconnects = 1; reconnects <= 2; reconnects++)
                {
                    // the first GetRunStatus in flight, the reset and the second queued: the second goes out on the link the reset closes
                    Assert.Equal(SessionRequestResult.Success, Call(rig, done =>
                    {
                        session.GetRunStatus((r, running) => { });
                        session.Reset(done);
                        session.GetRunStatus((r, running) => { });
                    }));
                    // Each round adds one "Connected True", so after round n there are n of them.
                    int count = reconnects;
                    Assert.True(Rig.WaitFor(() => events.Count(e => e == "Connected True") == count));
                }
            }
        }

        [Fact]
        public void PollingGoesOnAfterTheLinkIsLostWhileAPollAwaitsItsReply()
        {
            using (var rig = new Rig())
            {
                ISession session = rig.Connect();
                ConcurrentQueue<string> events = Watch(rig, session);
                // The counter is built through the rig's factory directly, with no network
                // involved.
                IBasicParameter counter = rig.Run(() => new ParameterDocumentBuilder(rig.Factory).Build(session).Parameter(Rig.Counter));
                IParameterPollingGroup group = rig.Factory.CreatePollingGroup();
                rig.Run(() => counter.AddToPollingGroup(group, this));
                // Waiting for the first value makes sure polling is under way before the reset.
                Assert.True(Rig.WaitFor(() => counter.IsValued));
                // the loop is busy while the next poll falls due: that poll goes out behind the reset, whose link is lost
                rig.Run(() => { Thread.Sleep(400); session.Reset(r => { }); });
                Assert.True(Rig.WaitFor(() => events.Contains("Connected True")));
                rig.Device.SetValue(0x1004, "7");
                // A new value within 3 s shows polling resumed on the new link.
                Assert.True(Rig.WaitFor(() => rig.Run(() => counter.IsValued && counter.TextValue.Text == "7"), 3000), "polling stopped");
                rig.Run(() => group.Dispose());
            }
        }

        [Fact]
        public void SerialNetworkLogsTheSessionInAgainWhenItReconnects()
        {
            using (var pty = new PtyPair())
            using (var rig = new Rig(config => config.Lockout["GetRunStatus"] = 2))
            {
                rig.Device.OpenSerial(pty.DevicePort);
                // The SID text from the device folder's DEMOAPP-1.sid is written out, and the
                // SidRequested handler supplies it to the session.
                string sid = rig.WriteSid(File.ReadAllText(Path.Combine(Rig.DeviceFolder, "DEMOAPP-1.sid")));
                rig.Run(() =>
                {
                    INetwork network = new ServlinkSerialNetwork(new SharedSerialClient(rig.Loop), pty.Port, new Store(), rig.Loop);
                    network.SessionCreated += s =>
                    {
                        rig.Session = (ISession)s; // the rig disposes it, and the network with it
                        s.SidRequested += x => x.SidDocument = new SidDocument(sid);
                    };
                    network.Connect(true, failed => { });
                });
                // Login can start only once the session exposes Security.
                Assert.True(Rig.WaitFor(() => rig.Session != null && rig.Session.Security != null), "no security given");
                ISession session = rig.Session;
                string login = null;
                // Credentials at level 2, the level the lockout demands.
                rig.Run(() => session.Security.LogIn(new MessageBasedSecurityLoginOperation(session, new SecurityCredentials(2, "2222")),
                    () => login = "ok", failure => login = failure));
                // login is "ok" or the failure text, which becomes the assert message.
                Assert.True(Rig.WaitFor(() => login == "ok"), login);
                ConcurrentQueue<string> events = Watch(rig, session);
                Assert.Equal(SessionRequestResult.Success, Call(rig, session.Reset));
                Assert.True(Rig.WaitFor(() => events.Contains("Connected True")), string.Join(", ", events));
                Assert.Equal("Success True", RunStatus(rig, session)); // the device is at level 2 again
            }
        }

        [Fact]
        public void RunStatusIsRunningUntilShutdown()
        {
            using (var rig = new Rig())
            {
                ISession session = rig.Connect();
                // The default device supports Shutdown.
                Assert.True(session.SupportsShutdown);
                Assert.Equal("Success True", RunStatus(rig, session));
                Assert.Equal(SessionRequestResult.Success, Call(rig, session.Shutdown));
                // After Shutdown the run-status request still succeeds but reports not running,
                // and the link stays up.
                Assert.Equal("Success False", RunStatus(rig, session));
                Assert.True(session.IsConnected);
            }
        }

        [Theory]
        [InlineData("Shutdown", "leftOut", SessionRequestResult.NotSupported)]
        [InlineData("Shutdown", "lockout", SessionRequestResult.SecurityLockout)]
        [InlineData("Shutdown", "refuse", SessionRequestResult.DeviceRefused)]
        [InlineData("GetRunStatus", "leftOut", SessionRequestResult.NotSupported)]
        [InlineData("GetRunStatus", "lockout", SessionRequestResult.SecurityLockout)]
        [InlineData("GetRunStatus", "refuse", SessionRequestResult.DeviceRefused)]
        [InlineData("ResetControl", "leftOut", SessionRequestResult.NotSupported)]
        [InlineData("ResetControl", "lockout", SessionRequestResult.SecurityLockout)]
        [InlineData("ResetControl", "refuse", SessionRequestResult.DeviceRefused)]
        public void RequestGivesTheDevicesAnswer(string request, string answer, SessionRequestResult expected)
        {
            // leftOut removes the request from the supported functions, lockout locks it at level
            // 1 with no login made, and refuse makes the device refuse it.
            using (var rig = new Rig(config =>
            {
                if (answer == "leftOut")
                    config.SupportedFunctions = new List<string> { "GetControlIdentifier", "GetApplicationIdentifier",
                        "DestroyAllTables", "GetSymbolTableSize", "GetValueHandle", "ReadBytes", "Shutdown",
                        "GetRunStatus", "ResetControl" }.Where(name => name != request).ToList();
                else if (answer == "lockout")
                    config.Lockout[request] = 1;
                else
                    config.Refuse.Add(request);
            }))
            {
                ISession session = rig.Connect();
                ConcurrentQueue<string> events = Watch(rig, session);
                // SupportsShutdown is false only when Shutdown is the function left out.
                Assert.Equal(!(request == "Shutdown" && answer == "leftOut"), session.SupportsShutdown);
                if (request == "Shutdown")
                    Assert.Equal(expected, Call(rig, session.Shutdown));
                else if (request == "ResetControl")
                    Assert.Equal(expected, Call(rig, session.Reset));
                else
                    Assert.Equal(expected + " False", RunStatus(rig, session));
                // None of these failures stops the device, drops the link or starts a reconnect.
                Assert.True(rig.Device.IsRunning);
                Assert.True(session.IsConnected);
                Assert.DoesNotContain("Reconnecting", events);
            }
        }

        [Fact]
        public void LostLinkReconnectsWhenTheDeviceAnswersAgain()
        {
            using (var rig = new Rig())
            {
                ISession session = rig.Connect();
                ConcurrentQueue<string> events = Watch(rig, session);
                // Stopping the device drops the link.
                rig.Device.Stop();
                Assert.True(Rig.WaitFor(() => events.Contains("Reconnecting")));
                // The session must stay disconnected while no device listens.
                Thread.Sleep(1500); // the builder retries while nothing listens
                Assert.False(session.IsConnected);
                // The replacement uses the sample config unchanged, so it has the same identity as
                // before.
                Device device = StartAgain(rig, config => { });
                try
                {
                    Assert.True(Rig.WaitFor(() => events.Contains("Connected True")), string.Join(", ", events));
                    Assert.True(session.IsConnected);
                    Assert.Equal("SDEMO-0001", session.DeviceId);
                    Assert.DoesNotContain("WaitingForRetry", events); // a reconnect's retries show as Reconnecting
                    Assert.Equal("Success True", RunStatus(rig, session));
                }
                finally
                {
                    // The rig's own device is already stopped; only the replacement needs
                    // stopping.
                    device.Stop();
                }
            }
        }

        [Theory]
        [InlineData(true, "SDEMO-0002", "DEMOAPP-1")]
        [InlineData(true, "SDEMO-0001", "DEMOAPP-2")]
        [InlineData(false, "SDEMO-0002", "DEMOAPP-1")]
        public void AnotherDeviceBehindTheLinkAbortsTheSession(bool restart, string controlId, string applicationId)
        {
            using (var rig = new Rig())
            {
                ISession session = rig.Connect();
                ConcurrentQueue<string> events = Watch(rig, session);
                Action<DeviceConfig> other = config =>
                {
                    config.ControlId = controlId;
                    config.ApplicationId = applicationId;
                };
                Device device = rig.Device;
                // Restart: the replacement answers the reconnect with another identity. No
                // restart: the running device's ids change in place.
                if (restart)
                    device = StartAgain(rig, other);
                else
                    other(rig.Device.Config); // the identity check timer's GetControlIdentifier notices
                try
                {
                    // Either way the session reports the changed identity, is disposed and
                    // aborted, and never reports a reconnect.
                    Assert.True(Rig.WaitFor(() => events.Contains("IdentityChanged")), string.Join(", ", events));
                    Assert.True(session.IsDisposed);
                    Assert.Contains("Aborted", events);
                    Assert.DoesNotContain("Connected True", events);
                }
                finally
                {
                    // Without a restart this is the rig's own device.
                    device.Stop();
                }
            }
        }

        /// <summary>
        /// A ConcurrentQueue because the handlers enqueue on the rig while WaitFor reads from the
        /// test thread; subscription happens on the rig as well.
        /// </summary>
        private static ConcurrentQueue<string> Watch(Rig rig, ISession session)
        {
            var events = new ConcurrentQueue<string>();
            rig.Run(() =>
            {
                session.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "Status")
                        events.Enqueue(session.Status.Description);
                };
                session.Connected += (s, reconnecting) => events.Enqueue("Connected " + reconnecting);
                session.DeviceIdentityChanged += s => events.Enqueue("IdentityChanged");
                session.Aborted += s => events.Enqueue("Aborted");
            });
            return events;
        }

        private static bool Before(IEnumerable<string> events, string first, string second)
        {
            List<string> list = events.ToList();
            // False when first is missing; a missing second gives IndexOf -1, so that is false
            // too.
            return list.Contains(first) && list.IndexOf(first) < list.IndexOf(second);
        }

        /// <summary>Stops the device and starts another one (as configured) on the same port.</summary>
        private static Device StartAgain(Rig rig, Action<DeviceConfig> configure)
        {
            rig.Device.Stop();
            // configure runs before ListenTcp so the changed identity is what the session sees
            // first.
            Device device = Device.Load(Path.Combine(Rig.DeviceFolder, "sample-device.json"));
            configure(device.Config);
            device.ListenTcp(rig.Port);
            return device;
        }

        /// <summary>
        /// Nullable so that null means no answer yet; the callback sets it and the test thread
        /// waits for it.
        /// </summary>
        private static SessionRequestResult Call(Rig rig, Action<Action<SessionRequestResult>> request)
        {
            SessionRequestResult? result = null;
            rig.Run(() => request(r => result = r));
            Assert.True(Rig.WaitFor(() => result != null), "no result");
            return result.Value;
        }

        private static string RunStatus(Rig rig, ISession session)
        {
            string result = null;
            // Formatted as result and running flag, e.g. "Success True" or "SecurityLockout
            // False".
            rig.Run(() => session.GetRunStatus((r, running) => result = r + " " + running));
            Assert.True(Rig.WaitFor(() => result != null), "no run status");
            return result;
        }
    }
}
