// Stand-in for a Servlink ECU (not the real device): its TCP link, its serial line (frames of stubs/SharedSerial/SerialFrame.cs, compiled in) and its modem.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Obtanix.Servlink.Serial;

namespace ServlinkDevice
{
    /// <summary>One connection to the device: its security state and how to close it.</summary>
    internal sealed class Link
    {
        public int Level;
        public uint? Seed;
        public bool BootUnlocked;
        public bool ResetRequested;
        public volatile bool Open = true;
        public Action Close;
    }

    public partial class Device
    {
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly List<Link> _links = new List<Link>();
        private readonly List<FileStream> _serialLines = new List<FileStream>();
        private DateTime _resetUntil = DateTime.MinValue;
        private volatile bool _stopped;

        /// <summary>Listens on 127.0.0.1 (port 0: a free port); returns the port.</summary>
        public int ListenTcp(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            lock (_listeners)
            {
                _listeners.Add(listener);
            }
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Log("Listening tcp 127.0.0.1:" + port);
            Start(() => AcceptTcp(listener));
            return port;
        }

        /// <summary>Serves the serial line (a pty path): frames, and modem command mode when the JSON has a phoneNumber.</summary>
        public void OpenSerial(string path)
        {
            try
            {
                Process stty = Process.Start(new ProcessStartInfo("stty", "-F " + path + " raw -echo") { UseShellExecute = false });
                stty.WaitForExit();
            }
            catch (Exception)
            {
                // socat's "raw,echo=0" already did it
            }
            var line = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, false);
            lock (_serialLines)
            {
                _serialLines.Add(line);
            }
            Log("Serial open " + path);
            Start(() => new SerialSession(this, line).Run());
        }

        /// <summary>Closes the listeners, the connections and the serial lines.</summary>
        public void Stop()
        {
            _stopped = true;
            lock (_listeners)
            {
                _listeners.ForEach(l => l.Stop());
                _listeners.Clear();
            }
            CloseLinks();
            lock (_serialLines)
            {
                _serialLines.ForEach(s => s.Dispose());
                _serialLines.Clear();
            }
        }

        private static void Start(ThreadStart run)
        {
            new Thread(run) { IsBackground = true }.Start();
        }

        private bool IsResetting
        {
            get { lock (_sync) { return DateTime.UtcNow < _resetUntil; } }
        }

        private void AddLink(Link link)
        {
            lock (_links)
            {
                _links.Add(link);
            }
        }

        private void RemoveLink(Link link)
        {
            lock (_links)
            {
                _links.Remove(link);
            }
        }

        private void CloseLinks()
        {
            List<Link> links;
            lock (_links)
            {
                links = _links.ToList();
                _links.Clear();
            }
            foreach (Link link in links)
            {
                link.Open = false;
                link.Close();
            }
        }

        /// <summary>After ResetControl's reply: every link is closed and the device answers again after ResetMs.</summary>
        private void AfterReply(Link link)
        {
            if (link.ResetRequested)
            {
                lock (_sync)
                {
                    _resetUntil = DateTime.UtcNow.AddMilliseconds(Config.ResetMs);
                }
                Log("Reset: links closed, answering again in " + Config.ResetMs + " ms");
                CloseLinks();
            }
        }

        #region TCP

        private void AcceptTcp(TcpListener listener)
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                if (_stopped || IsResetting)
                {
                    client.Close();
                    continue;
                }
                Start(() => ServeTcp(client));
            }
        }

        private void ServeTcp(TcpClient client)
        {
            var link = new Link { Close = client.Close };
            AddLink(link);
            try
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                var header = new byte[3];
                while (link.Open)
                {
                    stream.ReadExactly(header, 0, 3);
                    var data = new byte[(header[1] << 8) | header[2]];
                    stream.ReadExactly(data, 0, data.Length);
                    if (header[0] == 0)
                    {
                        Log("Connect tcp in=" + Config.Tcp.InBuffer + " out=" + Config.Tcp.OutBuffer);
                        var sizes = new List<byte>();
                        Wire.PutUInt(sizes, (uint)Config.Tcp.InBuffer, 2);
                        Wire.PutUInt(sizes, (uint)Config.Tcp.OutBuffer, 2);
                        WritePacket(stream, 0, sizes.ToArray());
                    }
                    else if (header[0] == 1 && data.Length > 0)
                    {
                        WritePacket(stream, 1, Handle(data, link, Config.Tcp.OutBuffer));
                        AfterReply(link);
                    }
                    else if (header[0] != 1) break;
                }
            }
            catch (Exception)
            {
                // link closed by the client, by Stop or by a reset
            }
            RemoveLink(link);
            client.Close();
        }

        private static void WritePacket(Stream stream, byte channel, byte[] data)
        {
            var packet = new List<byte> { channel };
            Wire.PutUInt(packet, (uint)data.Length, 2);
            packet.AddRange(data);
            stream.Write(packet.ToArray(), 0, packet.Count);
        }

        #endregion

        /// <summary>
        /// A serial line: frames 0x7E, escaped body (0x7D, b ^ 0x20), 0x7E; body = kind, exchange id u16, payload,
        /// CRC-16/CCITT-FALSE u16. With a phone number it starts in modem command mode.
        /// </summary>
        private sealed class SerialSession
        {
            private readonly Device _device;
            private readonly FileStream _line;
            private readonly SerialConfig _config;
            private readonly Dictionary<ushort, byte[]> _replies = new Dictionary<ushort, byte[]>();
            private readonly Queue<ushort> _replyOrder = new Queue<ushort>();
            private readonly List<byte> _frame = new List<byte>();
            private readonly StringBuilder _command = new StringBuilder();
            private Link _link = new Link { Open = false };
            private bool _commandMode;
            private bool _inFrame;
            private int _plusCount;

            public SerialSession(Device device, FileStream line)
            {
                _device = device;
                _line = line;
                _config = device.Config.Serial;
                _commandMode = _config.PhoneNumber != null;
            }

            public void Run()
            {
                var buffer = new byte[512];
                while (!_device._stopped)
                {
                    int count;
                    try
                    {
                        count = _line.Read(buffer, 0, buffer.Length);
                    }
                    catch (Exception)
                    {
                        count = 0;
                    }
                    if (count <= 0)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    for (int i = 0; i < count && !_device._stopped; i++)
                    {
                        Accept(buffer[i]);
                    }
                }
            }

            private void Accept(byte b)
            {
                if (_commandMode)
                {
                    if (b == '\r')
                    {
                        ModemCommand(_command.ToString().Trim().ToUpperInvariant());
                        _command.Clear();
                    }
                    else if (b != '\n')
                    {
                        _command.Append((char)b);
                    }
                }
                else if (!_inFrame)
                {
                    _inFrame = b == SerialFrame.Flag;
                    _frame.Clear();
                    _plusCount = b == '+' ? _plusCount + 1 : 0;
                    if (_plusCount == 3 && _config.PhoneNumber != null)
                    {
                        _plusCount = 0;
                        _commandMode = true;
                        Send("OK\r\n");
                        _device.Log("Modem +++ -> OK");
                    }
                }
                else if (b != SerialFrame.Flag)
                {
                    _frame.Add(b);
                }
                else if (_frame.Count > 0)
                {
                    _inFrame = false;
                    Frame(Unescape(_frame));
                }
            }

            private void ModemCommand(string command)
            {
                if (command.StartsWith("ATD"))
                {
                    string dialled = new string(command.Substring(3).Where(char.IsDigit).ToArray());
                    bool answer = dialled == new string(_config.PhoneNumber.Where(char.IsDigit).ToArray());
                    string reply = answer ? "CONNECT 9600" : "NO CARRIER";
                    _commandMode = !answer;
                    _link.Open = false;
                    Send(reply + "\r\n");
                    _device.Log("Modem " + command + " -> " + reply);
                }
                else if (command.StartsWith("AT"))
                {
                    if (command.StartsWith("ATH"))
                    {
                        _link.Open = false;
                    }
                    Send("OK\r\n");
                    _device.Log("Modem " + command + " -> OK");
                }
            }

            private void Frame(byte[] body)
            {
                if (body.Length < SerialFrame.MinimumBodyLength) return;
                ushort exchangeId = SerialFrame.ExchangeId(body);
                if (!SerialFrame.HasValidCrc(body))
                {
                    _device.Log("Serial bad CRC -> Resend");
                    SendFrame(SerialFrame.Resend, exchangeId, new byte[0]);
                    return;
                }
                byte[] payload = SerialFrame.Payload(body);
                if (body[0] == SerialFrame.Connect && payload.Length >= 4 && !_device.IsResetting)
                {
                    int p = 0;
                    uint baud = Wire.TakeUInt(payload, ref p, 4);
                    if (_config.BaudRate != 0 && baud != _config.BaudRate)
                    {
                        _device.Log("Connect serial baud=" + baud + " ignored (device at " + _config.BaudRate + ")");
                        return;
                    }
                    _device.RemoveLink(_link);
                    _link = new Link();
                    Link link = _link;
                    link.Close = () => link.Open = false;
                    _device.AddLink(link);
                    _replies.Clear();
                    _replyOrder.Clear();
                    _device.Log("Connect serial baud=" + baud + " exchanges=" + _config.MaxExchangeCount
                        + " in=" + _config.InBuffer + " out=" + _config.OutBuffer);
                    var sizes = new List<byte> { (byte)_config.MaxExchangeCount };
                    Wire.PutUInt(sizes, (uint)_config.InBuffer, 2);
                    Wire.PutUInt(sizes, (uint)_config.OutBuffer, 2);
                    SendFrame(SerialFrame.ConnectReply, 0, sizes.ToArray());
                }
                else if (body[0] == SerialFrame.Request && payload.Length > 0 && _link.Open && !_device.IsResetting)
                {
                    byte[] reply;
                    if (_replies.TryGetValue(exchangeId, out reply))
                    {
                        _device.Log("Serial exchange " + exchangeId + " repeated: cached reply");
                        SendFrame(SerialFrame.Reply, exchangeId, reply);
                        return;
                    }
                    reply = _device.Handle(payload, _link, Math.Max((_config.OutBuffer - 2) / 2 - 4, 0));
                    _replies[exchangeId] = reply;
                    _replyOrder.Enqueue(exchangeId);
                    if (_replyOrder.Count > 64)
                    {
                        _replies.Remove(_replyOrder.Dequeue());
                    }
                    SendFrame(SerialFrame.Reply, exchangeId, reply);
                    _device.AfterReply(_link);
                }
            }

            private void SendFrame(byte kind, ushort exchangeId, byte[] payload)
            {
                Write(SerialFrame.Encode(kind, exchangeId, payload));
            }

            private void Send(string text)
            {
                Write(Encoding.ASCII.GetBytes(text));
            }

            private void Write(byte[] bytes)
            {
                try
                {
                    _line.Write(bytes, 0, bytes.Length);
                    _line.Flush();
                }
                catch (Exception)
                {
                    // line closed by Stop
                }
            }

            private static byte[] Unescape(List<byte> escaped)
            {
                var body = new List<byte>();
                for (int i = 0; i < escaped.Count; i++)
                {
                    body.Add(escaped[i] == SerialFrame.Escape && i + 1 < escaped.Count ? (byte)(escaped[++i] ^ 0x20) : escaped[i]);
                }
                return body.ToArray();
            }
        }
    }
}
