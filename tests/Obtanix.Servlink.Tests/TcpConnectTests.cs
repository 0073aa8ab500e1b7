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
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var rig = new Rig())
            {
                string failedDevice = null;
                rig.Run(() => rig.Factory.BuildSessions(new[] { new DeviceIdentifier("127.0.0.1", port) }, false,
                    (e, id) => failedDevice = id, s => { }, host => false));
                Assert.True(Rig.WaitFor(() => failedDevice != null));
                Assert.Equal("127.0.0.1:" + port, failedDevice);
            }
        }
    }
}
