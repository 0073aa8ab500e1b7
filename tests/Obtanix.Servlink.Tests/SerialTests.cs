/*
 * Drives the serial and telephone networks end to end: each test opens the in-process device on
 * the pty pair's device side, gives the other port to a network, connects through the Connect
 * helper, then waits on session status or the device's log. Connect stores the network in _network
 * so Dispose can release it, appends every Status change to _statuses and keeps the name passed to
 * the connect-failure callback in _connectFailed. Library calls go through _rig.Run, while
 * Rig.WaitFor polls conditions from the test thread. Dispose releases the network, then the rig,
 * then the pty pair.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Servlink.Serial;
using Obtanix.Servlink.Telephone;
using ServlinkDevice;
using Xunit;
using static Obtanix.DataAccess.Status;

namespace Obtanix.Servlink.Tests
{
    /// <summary>
    /// Serial and telephone networks over a socat pty pair: the library on one end, the device stand-in
    /// (in process) on the other, an event loop as the caller's synchronizing object.
    /// </summary>
    public class SerialTests : IDisposable
    {
        private readonly PtyPair _pty = new PtyPair();
        /// <summary>
        /// Built on the rig's loop and shared by every network these tests create.
        /// </summary>
        private readonly SharedSerialClient _client;
        private readonly Rig _rig = new Rig();
        /// <summary>
        /// One entry per Status change of the session Connect captured, in the order raised; the
        /// telephone test compares the whole sequence.
        /// </summary>
        private readonly List<SessionStatus> _statuses = new List<SessionStatus>();
        /// <summary>
        /// Set by Connect; stays null in a test that never calls it, hence the check in Dispose.
        /// </summary>
        private INetwork _network;
        /// <summary>
        /// The name the connect-failure callback received; null unless that callback ran.
        /// </summary>
        private string _connectFailed;

        public SerialTests()
        {
            _client = new SharedSerialClient(_rig.Loop);
        }

        public void Dispose()
        {
            // Order matters: the network is disposed through the rig while the rig still exists,
            // and the pty pair goes last.
            if (_network != null)
                _rig.Run(() => _network.Dispose());
            _rig.Dispose();
            _pty.Dispose();
        }

        [Fact]
        public void SerialNetworkConnectsAndPollsAParameter()
        {
            _rig.Device.OpenSerial(_pty.DevicePort);
            ISession session = Connect(new ServlinkSerialNetwork(_client, _pty.Port, new Store(), _rig.Loop));
            Assert.True(Rig.WaitFor(() => IsConnected(session)), "session did not connect");
            // The network tries 115200, then 57600, then 38400; the device logs each attempt and
            // only 38400 matches its rate, so exactly three lines in that order.
            Assert.Equal(new[] { "115200 ignored (device at 38400)", "57600 ignored (device at 38400)",
                "38400 exchanges=1 in=512 out=512" }, ConnectLines());
            Assert.Equal(new[] { session }, _network.Sessions);
            // With a session in place the network does not accept another Connect.
            Assert.False(_network.CanConnect);

            IBasicParameter counter = _rig.Run(() => _network.ParameterDocumentBuilder.Build(session).Parameter(Rig.Counter));
            IParameterPollingGroup group = _rig.Run(() => _network.CreatePollingGroup());
            _rig.Run(() => counter.AddToPollingGroup(group, this));
            // 42 is the value the counter holds before the test changes it.
            Assert.True(Rig.WaitFor(() => Text(counter) == "42"), "no value read");
            // Handle 0x1004 is the counter's, so seeing "7" proves a later poll rather than the
            // first read.
            _rig.Device.SetValue(0x1004, "7");
            Assert.True(Rig.WaitFor(() => Text(counter) == "7"), "not polled");
            _rig.Run(() => group.Dispose());
        }

        [Fact]
        public void DisconnectDisposesTheSessionAndFreesThePort()
        {
            _rig.Device.OpenSerial(_pty.DevicePort);
            ISession first = Connect(new ServlinkSerialNetwork(_client, _pty.Port, new Store(), _rig.Loop));
            Assert.True(Rig.WaitFor(() => IsConnected(first)));
            int disconnected = 0;
            _network.Disconnected += n => disconnected++;
            _rig.Run(() => _network.Disconnect());
            // No waiting here: after Disconnect returns, the session is already disposed, Sessions
            // is empty and Disconnected has fired once.
            Assert.True(first.IsDisposed);
            Assert.Empty(_network.Sessions);
            Assert.True(_network.CanConnect);
            Assert.Equal(1, disconnected);

            // The same network connects again, which needs the first session to have released the
            // port.
            ISession second = Connect(_network);
            Assert.True(Rig.WaitFor(() => IsConnected(second)), "port not reopened");
        }

        [Theory]
        [InlineData(BaudRateMode.Baud_38400, true)]
        [InlineData(BaudRateMode.Baud_9600, false)]
        public void BaudRateModeTriesOnlyThatRate(BaudRateMode mode, bool connects)
        {
            _rig.Device.OpenSerial(_pty.DevicePort);
            var network = new ServlinkSerialNetwork(_client, _pty.Port, new Store(), _rig.Loop);
            int changes = 0;
            network.PropertiesChanged += n => changes++;
            ((ServlinkSerialNetwork.NetworkProperties)network.Properties).BaudRateMode = mode;
            // Setting BaudRateMode raises PropertiesChanged exactly once.
            Assert.Equal(1, changes);

            ISession session = Connect(network);
            // Success gets 10000 ms; the expected failure is given only 1500 ms.
            Assert.Equal(connects, Rig.WaitFor(() => IsConnected(session), connects ? 10000 : 1500));
            Assert.True(ConnectLines().Length >= 1);
            // (int)mode is the rate, e.g. Baud_38400 gives the prefix "38400 ", so every attempt
            // the device saw used that one rate.
            Assert.All(ConnectLines(), line => Assert.StartsWith(((int)mode).ToString() + " ", line));
            if (!connects)
                Assert.Equal(SessionStatus.WaitingForRetry, ((Status)session.Status).State);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PortWithNothingBehindItLeavesTheCallerFree(bool portExists)
        {
            // True uses the real pty port with no device opened on it; false a path in the pty
            // folder that does not exist.
            string port = portExists ? _pty.Port : Path.Combine(_pty.Folder, "none");
            var watch = Stopwatch.StartNew();
            ISession session = Connect(new ServlinkSerialNetwork(_client, port, new Store(), _rig.Loop));
            // Connect has to return within 5 s although nothing answers on either port.
            Assert.True(watch.ElapsedMilliseconds < 5000, "Connect blocked the caller");
            if (portExists)
            {
                // An existing but silent port: after 1.5 s the session waits to retry and the
                // failure callback has not run.
                System.Threading.Thread.Sleep(1500);
                Assert.Equal(SessionStatus.WaitingForRetry, ((Status)session.Status).State);
                Assert.Null(_connectFailed);
            }
            else
            {
                // A missing port: the callback gets the port name, no session is created and the
                // network can connect again.
                Assert.True(Rig.WaitFor(() => _connectFailed != null), "connectFailed not called");
                Assert.Equal(port, _connectFailed);
                Assert.Null(session);
                Assert.True(_network.CanConnect);
            }
        }

        [Theory]
        [InlineData("555-0100", true)]
        [InlineData("5550199", false)]
        public void TelephoneNetworkDials(string number, bool answers)
        {
            // The device answers only 5550100; "555-0100" is expected to reach it despite the
            // dash, "5550199" not.
            _rig.Device.Config.Serial.PhoneNumber = "5550100";
            _rig.Device.Config.Serial.BaudRate = 0;
            _rig.Device.OpenSerial(_pty.DevicePort);
            // The variable lists the pty port as the modem line; CreateNetworks is expected to
            // yield exactly one network, named after that port.
            Environment.SetEnvironmentVariable(TapiManager.ModemLinesVariable, _pty.Port);
            INetwork network = TelephoneNetwork.CreateNetworks(new Store(), _client, _rig.Loop).Single();
            Assert.Equal(_pty.Port, network.ToString());
            ((TelephoneNetwork.NetworkProperties)network.Properties).PhoneNumber = number;

            ISession session = Connect(network);
            if (answers)
            {
                Assert.True(Rig.WaitFor(() => IsConnected(session)), "session did not connect");
                // An answered call passes through exactly these five states, with nothing between
                // them.
                Assert.Equal(new[] { SessionStatus.CallingDevice, SessionStatus.SearchingForNetworks,
                    SessionStatus.IdentifyingDevice, SessionStatus.GetSid, SessionStatus.Connected }, _statuses);
                _rig.Run(() => network.Disconnect());
                // Disconnect has to hang up: the device logs the modem's ATH within 3 s.
                Assert.True(_rig.Device.WaitForLog("Modem ATH", 3000), "call not hung up");
            }
            else
            {
                Assert.True(Rig.WaitFor(() => _statuses.Contains(SessionStatus.CallFailed)), "no CallFailed");
                // An unanswered call goes straight from CallingDevice to CallFailed.
                Assert.Equal(new[] { SessionStatus.CallingDevice, SessionStatus.CallFailed }, _statuses);
            }
        }

        /// <summary>
        /// Subscribes to SessionCreated before Connect runs on the rig, so the returned session is
        /// set only if the network raised SessionCreated during that call; otherwise it returns
        /// null, as the missing-port case expects.
        /// </summary>
        private ISession Connect(INetwork network)
        {
            ISession session = null;
            _network = network;
            network.SessionCreated += s =>
            {
                session = (ISession)s;
                ((INotifyPropertyChanged)s).PropertyChanged += (o, e) =>
                {
                    if (e.PropertyName == "Status")
                        _statuses.Add(((Status)s.Status).State);
                };
            };
            _rig.Run(() => network.Connect(false, name => _connectFailed = name));
            return session;
        }

        private static bool IsConnected(ISession session)
        {
            return ((Status)session.Status).State == SessionStatus.Connected;
        }

        /// <summary>The device's serial Connect log lines, after "baud=".</summary>
        private string[] ConnectLines()
        {
            return _rig.Device.LogLines.Where(l => l.StartsWith("Connect serial baud="))
                .Select(l => l.Substring("Connect serial baud=".Length)).ToArray();
        }

        private string Text(IBasicParameter parameter)
        {
            // Read on the rig; null while the parameter has no value.
            return _rig.Run(() => parameter.TextValue == null ? null : parameter.TextValue.ToString());
        }
    }
}
