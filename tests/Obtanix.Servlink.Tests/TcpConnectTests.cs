using System;
using System.Net;
using System.Net.Sockets;
using Obtanix.DataAccess;
using Obtanix.Tcp;
using Xunit;

namespace Obtanix.Servlink.Tests
{
    public class TcpConnectTests
    {
        [Fact]
        public void SessionConnectsAndIdentifiesTheDevice()
        {
            using (var rig = new Rig())
            {
                ISession session = rig.Connect();
                Assert.Equal("SDEMO-0001", session.DeviceId);
                Assert.Equal("DEMOAPP-1.sid", session.ApplicationId.ToString());
                Assert.Equal("SDEMO-0001-127.0.0.1", session.DeviceNetworkId);
                Assert.Contains("Received", rig.Run(() => session.CommunicationStatistics));
            }
        }

        [Fact]
        public void UnusedPortCallsConnectFailed()
        {
            using (var bound = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) // bound, not listening
            using (var rig = new Rig())
            {
                bound.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                int port = ((IPEndPoint)bound.LocalEndPoint).Port;
                string failedDevice = null;
                rig.Run(() => rig.Factory.BuildSessions(new[] { new DeviceIdentifier("127.0.0.1", port) }, false,
                    (e, id) => failedDevice = id, s => { }, host => false));
                Assert.True(Rig.WaitFor(() => failedDevice != null));
                Assert.Equal("127.0.0.1:" + port, failedDevice);
            }
        }
    }
}
