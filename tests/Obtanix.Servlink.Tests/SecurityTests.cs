using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Serial;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Obtanix.Servlink.Tests
{
    /// <summary>
    /// Security tests for the message-based, account-based and digital-authenticator logins, run
    /// against the device on the rig's event loop.
    /// </summary>
    public class SecurityTests : IDisposable
    {
        /// <summary>
        /// Sessions opened here are disposed in Dispose before the rig, so they never outlive the
        /// rig's loop.
        /// </summary>
        private readonly Rig _rig = new Rig();
        private readonly List<ISession> _sessions = new List<ISession>();

        // The sessions go before the device stops: a session left would reconnect through the disposed loop.
        public void Dispose()
        {
            foreach (ISession session in _sessions)
                _rig.Run(session.Dispose);
            _rig.Dispose();
        }

        /// <summary>
        /// Must equal the secret the device loads. AuthenticatorKey passes it with the seed, and a
        /// different value yields keys the device rejects.
        /// </summary>
        private const uint DaSecret = 20240601; // sample-device.json

        [Fact]
        public void MessageBasedLevelAndPasswordLogInAndOut()
        {
            ISession session = Connect("MessageBased");
            ISecurity security = GiveSecurity(session);
            Assert.IsType<MessageBasedSecurity>(security);
            // The SID holds only the Mode parameter, so the first descriptor is Mode: readable
            // from level 1 and writable from level 2.
            IBasicParameter mode = _rig.Run(() => new ParameterDocumentBuilder(_rig.Factory).Build(session)
                .Parameter(session.SidDocument.ParameterDescriptors.Values.Cast<ParameterDescriptor>().First()));
            int changes = 0;
            // Subscribed before the login, so the count covers the login and the logout: 2.
            security.SecurityLevelChanged += s => changes++;
            Assert.True(mode.IsReadRestricted && mode.IsWriteRestricted);

            Assert.Null(Await((ok, failed) => security.LogIn(
                new MessageBasedSecurityLoginOperation(session, new SecurityCredentials(2, "2222")), ok, failed)));
            // A level-2 login authorizes level 2 and below, never level 3.
            Assert.True(security.AuthorizedAt(2) && session.IsLoggedInWithCredentials && !security.AuthorizedAt(3));
            Assert.False(mode.IsWriteRestricted || mode.IsReadRestricted);
            Assert.Equal(2, ((SecurityCredentials)security.LastLoginCredentials).Level);

            Assert.Null(Await((ok, failed) => security.LogOut(ok, failed)));
            Assert.False(security.AuthorizedAt(1) || security.IsLoggedInWithCredentials);
            Assert.True(mode.IsReadRestricted && mode.IsWriteRestricted);
            Assert.Equal(2, changes);
            // Logging out sends level 0 to the device, not just a local reset.
            Assert.True(_rig.Device.WaitForLog("SetSecurityLevel level=0 -> 0x00", 1000));
        }

        [Theory]
        [InlineData("MessageBased")]
        [InlineData("DigitalAuthenticator")]
        public void SecurityOfADisposedSessionIsLoggedOut(string authentication)
        {
            ISession session = Connect(authentication);
            ISecurity security = GiveSecurity(session);
            // DA logs in at level 3 with the right key (keyError 0). Message-based logs in at
            // level 2.
            Assert.Null(security is DASecurity ? DaLogIn((DASecurity)security, session, 0) : Await((ok, failed) => security.LogIn(
                new MessageBasedSecurityLoginOperation(session, new SecurityCredentials(2, "2222")), ok, failed)));
            _rig.Run(session.Dispose);
            Assert.False(security.AuthorizedAt(1) || security.IsLoggedInWithCredentials);
            // Disposal resets the kept credentials to level 0, which is why ReLogin below has
            // nothing to send.
            Assert.Equal(0, ((SecurityCredentials)security.LastLoginCredentials).Level);
            _rig.Run(() => security.ReLogin(() => { }, failure => { })); // nothing to log in to: no request
        }

        [Theory]
        [InlineData("SDEMO-0001", 2, "2222", 2)]
        [InlineData("SDEMO-0001", 2, "1111", 0)] // wrong password: the device refuses
        [InlineData("SDEMO-0001", 7, "2222", 0)] // a level the SID does not have
        [InlineData("OTHER-0002", 2, "2222", 0)] // no credentials for this device
        public void MessageBasedLogInFromCredentialsDictionary(string deviceId, int level, string password, int expectedLevel)
        {
            ISession session = Connect("MessageBased");
            ISecurity security = GiveSecurity(session);
            // Entries are keyed by device id and SID specification. Only a key matching the
            // connected device is used, so OTHER-0002 finds nothing.
            var credentials = new Dictionary<DeviceIdAndSidSpecification, object>
            {
                { new DeviceIdAndSidSpecification(deviceId, "DEMOAPP-1"), new SecurityCredentials(level, password) }
            };
            string failure = Await((ok, failed) => security.LogIn(credentials, ok, failed));
            // A failure is reported exactly when no level is reached.
            Assert.Equal(expectedLevel == 0, failure != null);
            // With expectedLevel 0 this checks that level 0 always holds and level 1 is refused.
            Assert.True(security.AuthorizedAt(expectedLevel) && !security.AuthorizedAt(expectedLevel + 1));
        }

        [Theory]
        [InlineData("op-pass", 2)]
        [InlineData("wrong", 0)]
        public void AccountLoginTakesTheLevelFromTheDevice(string password, int expectedLevel)
        {
            ISession session = Connect("AccountBased");
            ISecurity security = GiveSecurity(session);
            Assert.IsType<AccountBasedSecurity>(security);
            // Account credentials carry no level. The level granted is whatever the device
            // answers.
            string failure = Await((ok, failed) => security.LogIn(new AccountBasedSecurityLoginOperation(session,
                new AccountBasedSecurityCredentials("operator", password)), ok, failed));
            Assert.Equal(expectedLevel == 0, failure != null);
            Assert.True(security.AuthorizedAt(expectedLevel) && !security.AuthorizedAt(expectedLevel + 1));
            Assert.Equal(expectedLevel != 0, session.IsLoggedInWithCredentials);
            if (expectedLevel != 0)
            {
                Assert.Null(Await((ok, failed) => security.LogOut(ok, failed)));
                Assert.False(security.AuthorizedAt(1) || security.IsLoggedInWithCredentials);
            }
        }

        [Theory]
        [InlineData("op-pass", true)]
        [InlineData("wrong", false)] // a refused login aborts the session
        public void SessionLogsInWithCredentialsGivenWhileConnecting(string password, bool connects)
        {
            string sid = _rig.WriteSid(SidXml("AccountBased"));
            bool aborted = false, connected = false, loggedInAtConnected = false;
            ISession session = _rig.BuildSession(true, s =>
            {
                s.CredentialsRequested += (x, supply) => supply(new AccountBasedSecurityCredentials("operator", password));
                s.SidRequested += x => x.SidDocument = new SidDocument(sid);
                s.Connected += (x, r) =>
                {
                    loggedInAtConnected = x.AuthorizedAt(2) && x.Security is AccountBasedSecurity;
                    connected = true;
                };
                s.Aborted += x => aborted = true;
            });
            // Aborted alone is not enough: a refused login must also leave the session disposed.
            Assert.True(Rig.WaitFor(() => connected || (aborted && session.IsDisposed)));
            Assert.Equal(connects, connected && loggedInAtConnected);
            Assert.Equal(!connects, aborted && session.IsDisposed);
            // The device logs the account login whether or not the password is accepted.
            Assert.True(_rig.Device.WaitForLog("AccountSecurityLogin name=operator", 1000));
        }

        [Theory]
        [InlineData(0u, 3)]
        [InlineData(1u, 0)] // a wrong key fails
        public void DigitalAuthenticatorLogsInWithTheKeyForTheSeed(uint keyError, int expectedLevel)
        {
            ISession session = Connect("DigitalAuthenticator");
            var security = Assert.IsType<DASecurity>(GiveSecurity(session));
            // keyError 1 sends a key one above the correct one.
            string failure = DaLogIn(security, session, keyError);
            Assert.Equal(expectedLevel == 0, failure != null);
            Assert.True(security.AuthorizedAt(expectedLevel) && !security.AuthorizedAt(expectedLevel + 1));
            if (expectedLevel != 0)
            {
                Assert.Null(Await((ok, failed) => security.LogOut(ok, failed)));
                Assert.False(security.AuthorizedAt(1));
            }
        }

        [Fact]
        public void SerialNetworkGivesTheConnectedSessionItsSecurity()
        {
            string sid = _rig.WriteSid(SidXml("DigitalAuthenticator"));
            using (var pty = new PtyPair())
            {
                _rig.Device.OpenSerial(pty.DevicePort);
                INetwork network = null;
                bool connected = false;
                _rig.Run(() =>
                {
                    // Built on the loop thread, like every other call into the network.
                    network = new ServlinkSerialNetwork(new SharedSerialClient(_rig.Loop), pty.Port, new Store(), _rig.Loop);
                    network.SessionCreated += s =>
                    {
                        // Kept so Dispose disposes it before the rig.
                        _sessions.Add((ISession)s);
                        s.SidRequested += x => x.SidDocument = new SidDocument(sid);
                        s.Connected += (x, r) => connected = true;
                    };
                    network.Connect(true, f => { });
                });
                Assert.True(Rig.WaitFor(() => connected));
                ISession session = (ISession)network.Sessions[0];
                // The network has already given the session its DASecurity, so GiveSecurity is not
                // called here.
                Assert.Null(DaLogIn(Assert.IsType<DASecurity>(session.Security), session, 0));
                Assert.True(session.AuthorizedAt(3));
            }
        }

        private ISession Connect(string authentication)
        {
            return _rig.ConnectWithSid(SidXml(authentication));
        }

        // A DA login at level 3 with the key the authenticator stand-in prints for the device's seed (+ keyError).
        private string DaLogIn(DASecurity security, ISession session, uint keyError)
        {
            // The supplied key is the printed key plus keyError. For example, a printed "4711"
            // with keyError 1 becomes "4712". The password is empty because the key takes its
            // place.
            security.KeyRequired += (s, seed, keySupplied) => keySupplied((uint.Parse(AuthenticatorKey(seed)) + keyError).ToString());
            return Await((ok, failed) => security.LogIn(
                new MessageBasedSecurityLoginOperation(session, new SecurityCredentials(3, "")), ok, failed));
        }

        private static string AuthenticatorKey(uint seed)
        {
            string program = Path.Combine(AppContext.BaseDirectory, "ServlinkDevice.dll");
            // Runs the device program in a separate process as "key <seed> <secret>". Its whole
            // standard output, trimmed, must parse as a uint.
            var start = new ProcessStartInfo("dotnet", "\"" + program + "\" key " + seed + " " + DaSecret) { RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                return process.StandardOutput.ReadToEnd().Trim();
            }
        }

        private ISecurity GiveSecurity(ISession session)
        {
            // Assigned on the loop, and the assigned security is returned.
            return _rig.Run(() => session.Security = _rig.Factory.CreateSecurity(session));
        }

        // Runs a login/logout on the event loop; returns null when it succeeded, else the failure.
        private string Await(Action<Action, Action<string>> call)
        {
            // "pending" differs from both null (success) and any failure text. A null failure is
            // turned into "failed" so it is never read as success.
            string result = "pending";
            _rig.Run(() => call(() => result = null, failure => result = failure ?? "failed"));
            Assert.True(Rig.WaitFor(() => result != "pending", 5000), "no answer");
            return result;
        }

        private static string SidXml(string authentication)
        {
            // Levels 1 to 3 only, so a login at level 7 has no level to reach.
            return "<Sid name=\"DEMOAPP-1\" specification=\"DEMOAPP-1\">" +
                "<Security authentication=\"" + authentication + "\"><Level number=\"1\"/><Level number=\"2\"/><Level number=\"3\"/></Security>" +
                "<Parameter name=\"Mode\" handle=\"0x1003\" type=\"uint8\" access=\"rw\" min=\"0\" max=\"3\" readLevel=\"1\" writeLevel=\"2\"/></Sid>";
        }
    }
}
