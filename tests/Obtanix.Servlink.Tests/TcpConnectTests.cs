/*
 * Tests the TCP layer in four ways: connecting to the rig's simulated device and reading its
 * identity, reporting a refused connection through BuildSessions' failure callback, telling a
 * finished request's subscribers, and the Reader's framing of raw bytes into messages and its
 * report of a closed or reset link. The Reader test drives a Reader directly over a loopback
 * socket pair, with a recording Listener in place of a session.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Obtanix.DataAccess;
using Obtanix.Servlink.Tcp;
using Obtanix.Tcp;
using Obtanix.Utility;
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
                // The network id joins the device id with the peer address.
                Assert.Equal("SDEMO-0001-127.0.0.1", session.DeviceNetworkId);
                Assert.Contains("Received", rig.Run(() => session.CommunicationStatistics));
            }
        }

        [Fact]
        public void UnusedPortCallsConnectFailed()
        {
            // Binding to port 0 takes a free port and holds it, so a connect to it is refused
            // instead of reaching some other service.
            using (var bound = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) // bound, not listening
            using (var rig = new Rig())
            {
                bound.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                int port = ((IPEndPoint)bound.LocalEndPoint).Port;
                string failedDevice = null;
                // The callback taking an exception and an id is the one expected to run, with the
                // target written as host:port.
                rig.Run(() => rig.Factory.BuildSessions(new[] { new DeviceIdentifier("127.0.0.1", port) }, false,
                    (e, id) => failedDevice = id, s => { }, host => false));
                Assert.True(Rig.WaitFor(() => failedDevice != null));
                Assert.Equal("127.0.0.1:" + port, failedDevice);
            }
        }

        [Fact]
        public void FinishedRequestSaysSoAndTellsItsSubscribers()
        {
            using (var rig = new Rig())
            {
                ISession session = rig.Connect();
                IMessageExchange told = null;
                // The reply handler does nothing; only Finished and IsFinished are checked.
                var request = new Request.GetControlIdentifier(r => { });
                request.Finished += x => told = x;
                rig.Run(() => session.Connection.Send(request));
                Assert.True(Rig.WaitFor(() => told != null));
                Assert.Same(request, told);
                Assert.True(request.IsFinished);
            }
        }

        [Theory]
        [InlineData(new byte[] { 1, 0, 0, 1, 0, 1, 7 }, false, "message 0;message 1;")] // an empty packet, then one byte
        [InlineData(new byte[0], false, "transport error;")] // the device closes the link
        [InlineData(new byte[0], true, "transport error;")] // the device resets the link
        public void ReaderFramesPacketsAndTellsALostLink(byte[] sent, bool reset, string expected)
        {
            using (var listener = new TcpListener(IPAddress.Loopback, 0))
            {
                listener.Start();
                var client = new TcpClient();
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                // device is the server end standing in for the device, and the client's stream
                // feeds the Reader.
                using (Socket device = listener.AcceptSocket())
                using (client)
                {
                    var told = new Listener();
                    var reader = new Reader(client.GetStream(), told);
                    device.Send(sent);
                    // A zero linger time makes the later Close reset the link instead of closing
                    // it normally.
                    if (reset)
                        device.LingerState = new LingerOption(true, 0);
                    // Only the link-loss cases close the socket. In the first case the link stays
                    // open, and only messages are expected.
                    if (sent.Length == 0)
                        device.Close();
                    // On failure the message shows what the Listener recorded.
                    Assert.True(Rig.WaitFor(() => told.Text == expected), told.Text);
                    reader.Dispose();
                }
            }
        }

        /// <summary>
        /// Records each callback as text, so a single string comparison checks both the order and
        /// the kind of the calls.
        /// </summary>
        private sealed class Listener : Reader.IListener
        {
            public string Text = "";

            public void AcceptConnect(DataStream serviceData) { }

            public void AcceptMessage(DataStream serviceData)
            {
                // The lock keeps appends from overlapping if callbacks arrive on more than one
                // thread.
                lock (this)
                    Text += "message " + serviceData.Length + ";";
            }

            public void AcceptTransportError()
            {
                lock (this)
                    Text += "transport error;";
            }
        }
    }
}
