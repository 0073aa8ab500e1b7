using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Servlink.Examples;
using Obtanix.Servlink.Serial;
using Obtanix.Servlink.Telephone;
using Obtanix.Sid.Descriptors;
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
        private readonly string _port;
        private readonly string _devicePort;
        private readonly EventLoop _loop = new EventLoop();
        private readonly SharedSerialClient _client;
        private readonly Device _device = Device.Load(Path.Combine(Rig.DeviceFolder, "sample-device.json"));
        private readonly List<SessionStatus> _statuses = new List<SessionStatus>();
        private INetwork _network;
        private string _connectFailed;

        public SerialTests()
        {
            _port = _pty.Port;
            _devicePort = _pty.DevicePort;
            _client = new SharedSerialClient(_loop);
        }

        public void Dispose()
        {
            if (_network != null)
                Run(() => _network.Dispose());
            _device.Stop();
            _loop.Dispose();
            _pty.Dispose();
        }

        [Fact]
        public void SerialNetworkConnectsAndPollsAParameter()
        {
            _device.OpenSerial(_devicePort);
            ISession session = Connect(new ServlinkSerialNetwork(_client, _port, new Store(), _loop));
            Assert.True(Rig.WaitFor(() => IsConnected(session)), "session did not connect");
            Assert.Equal(new[] { "115200 ignored (device at 38400)", "57600 ignored (device at 38400)",
                "38400 exchanges=1 in=512 out=512" }, ConnectLines());
            Assert.Equal(new[] { session }, _network.Sessions);
            Assert.False(_network.CanConnect);

            var descriptor = new ParameterDescriptor("Counter", new CommunicationProperties(0x1004, null, null), "",
                AccessType.ReadOnly, new IntegerDescriptor(32, true), null, null, null);
            IBasicParameter counter = Run(() => _network.ParameterDocumentBuilder.Build(session).Parameter(descriptor));
            IParameterPollingGroup group = Run(() => _network.CreatePollingGroup());
            Run(() => counter.AddToPollingGroup(group, this));
            Assert.True(Rig.WaitFor(() => Text(counter) == "42"), "no value read");
            _device.SetValue(0x1004, "7");
            Assert.True(Rig.WaitFor(() => Text(counter) == "7"), "not polled");
            Run(() => group.Dispose());
        }

        [Fact]
        public void DisconnectDisposesTheSessionAndFreesThePort()
        {
            _device.OpenSerial(_devicePort);
            ISession first = Connect(new ServlinkSerialNetwork(_client, _port, new Store(), _loop));
            Assert.True(Rig.WaitFor(() => IsConnected(first)));
            int disconnected = 0;
            _network.Disconnected += n => disconnected++;
            Run(() => _network.Disconnect());
            Assert.True(first.IsDisposed);
            Assert.Empty(_network.Sessions);
            Assert.True(_network.CanConnect);
            Assert.Equal(1, disconnected);

            ISession second = Connect(_network);
            Assert.True(Rig.WaitFor(() => IsConnected(second)), "port not reopened");
        }

        [Theory]
        [InlineData(BaudRateMode.Baud_38400, true)]
        [InlineData(BaudRateMode.Baud_9600, false)]
        public void BaudRateModeTriesOnlyThatRate(BaudRateMode mode, bool connects)
        {
            _device.OpenSerial(_devicePort);
            var network = new ServlinkSerialNetwork(_client, _port, new Store(), _loop);
            int changes = 0;
            network.PropertiesChanged += n => changes++;
            ((ServlinkSerialNetwork.NetworkProperties)network.Properties).BaudRateMode = mode;
            Assert.Equal(1, changes);

            ISession session = Connect(network);
            Assert.Equal(connects, Rig.WaitFor(() => IsConnected(session), connects ? 10000 : 1500));
            Assert.True(ConnectLines().Length >= 1);
            Assert.All(ConnectLines(), line => Assert.StartsWith(((int)mode).ToString() + " ", line));
            if (!connects)
                Assert.Equal(SessionStatus.WaitingForRetry, ((Status)session.Status).State);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PortWithNothingBehindItLeavesTheCallerFree(bool portExists)
        {
            string port = portExists ? _port : Path.Combine(_pty.Folder, "none");
            var watch = Stopwatch.StartNew();
            ISession session = Connect(new ServlinkSerialNetwork(_client, port, new Store(), _loop));
            Assert.True(watch.ElapsedMilliseconds < 5000, "Connect blocked the caller");
            if (portExists)
            {
                System.Threading.Thread.Sleep(1500);
                Assert.Equal(SessionStatus.WaitingForRetry, ((Status)session.Status).State);
                Assert.Null(_connectFailed);
            }
            else
            {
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
            _device.Config.Serial.PhoneNumber = "5550100";
            _device.Config.Serial.BaudRate = 0;
            _device.OpenSerial(_devicePort);
            Environment.SetEnvironmentVariable(TapiManager.ModemLinesVariable, _port);
            INetwork network = TelephoneNetwork.CreateNetworks(new Store(), _client, _loop).Single();
            Assert.Equal(_port, network.ToString());
            ((TelephoneNetwork.NetworkProperties)network.Properties).PhoneNumber = number;

            ISession session = Connect(network);
            if (answers)
            {
                Assert.True(Rig.WaitFor(() => IsConnected(session)), "session did not connect");
                Assert.Equal(new[] { SessionStatus.CallingDevice, SessionStatus.SearchingForNetworks,
                    SessionStatus.IdentifyingDevice, SessionStatus.GetSid, SessionStatus.Connected }, _statuses);
                Run(() => network.Disconnect());
                Assert.True(_device.WaitForLog("Modem ATH", 3000), "call not hung up");
            }
            else
            {
                Assert.True(Rig.WaitFor(() => _statuses.Contains(SessionStatus.CallFailed)), "no CallFailed");
                Assert.Equal(new[] { SessionStatus.CallingDevice, SessionStatus.CallFailed }, _statuses);
            }
        }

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
            Run(() => network.Connect(false, name => _connectFailed = name));
            return session;
        }

        private static bool IsConnected(ISession session)
        {
            return ((Status)session.Status).State == SessionStatus.Connected;
        }

        /// <summary>The device's serial Connect log lines, after "baud=".</summary>
        private string[] ConnectLines()
        {
            return _device.LogLines.Where(l => l.StartsWith("Connect serial baud="))
                .Select(l => l.Substring("Connect serial baud=".Length)).ToArray();
        }

        private string Text(IBasicParameter parameter)
        {
            return Run(() => parameter.TextValue == null ? null : parameter.TextValue.ToString());
        }

        private void Run(Action action)
        {
            _loop.Invoke(action, new object[0]);
        }

        private T Run<T>(Func<T> function)
        {
            return (T)_loop.Invoke(function, new object[0]);
        }
    }
}
