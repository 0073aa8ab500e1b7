// Stand-in for the shared serial-port server and its client, which cannot be had here. This client owns the
// serial port itself (System.IO.Ports, one client per port, so it is always the owner) and speaks the frames
// described in SerialFrame.cs. One background thread per open session does all the port work and raises the
// events (Disconnected after a hang-up on CloseSession's caller's thread); given an ISynchronizeInvoke, as the
// real client marshalled its events to the caller's thread, every event is raised through its BeginInvoke.
//   Connect: at each baud rate in the given order, a Connect frame, then up to 400 ms for the ConnectReply;
//     when no rate answers, the rounds go on in the background (a DiagnosticEvent Debug per round).
//   Exchanges: queued by priority, a LOWER number goes FIRST (ties in call order); at most maxExchangeCount
//     (from the ConnectReply) are in flight. A reply not there within timeoutSeconds is resent, retryCount times
//     (255 = forever); then Reconnecting is raised and Connect is tried at the last good baud rate until the
//     device answers, which raises Connected again.
//   Telephone: the line is opened at 9600 baud, "ATD<number>\r" is sent and the answer line read ("CONNECT..."
//     -> the Connect handshake; "NO CARRIER", "BUSY", ... or 15 s of silence -> CallNotConnected).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Obtanix.Servlink.Serial
{
    public sealed class SharedSerialClient
    {
        private readonly object _lock = new object();
        private readonly ISynchronizeInvoke _synchronizingObject;
        private Link _link;

        /// <param name="synchronizingObject">Raises every event through its BeginInvoke; null: on the port thread.</param>
        public SharedSerialClient(ISynchronizeInvoke synchronizingObject = null)
        {
            _synchronizingObject = synchronizingObject;
        }

        public event Action<ushort, byte[], DateTime> MessagesExchanged;
        public event Action Reconnecting;
        public event Action<DiagnosticEventEnum, string> DiagnosticEvent;
        public event Action<bool, byte, ushort, ushort> Connected;
        public event Action<TelephoneCallStatus> TelephoneCallStatusChanged;
#pragma warning disable 0067 // a single client always owns its port, so ownership never changes hands
        public event Action OwnershipAcquired;
#pragma warning restore 0067

        /// <summary>Opens the port and starts the Connect handshake in the background; throws when the port cannot be opened.</summary>
        public void OpenSession(string portName, int[] baudRates)
        {
            if (baudRates == null || baudRates.Length == 0)
                throw new ArgumentException("At least one baud rate is needed.", "baudRates");
            Start(new Link(this, portName, baudRates, null));
        }

        /// <summary>Opens the modem's port and dials the number in the background; throws when the port cannot be opened.</summary>
        public void OpenTelephoneSession(string lineName, string telephoneNumber)
        {
            Start(new Link(this, lineName, new[] {Link.TelephoneBaudRate}, telephoneNumber ?? String.Empty));
        }

        public void ExchangeMessages(ushort exchangeId, byte[] data, float timeoutSeconds, byte retryCount, ushort priority)
        {
            CurrentLink().Enqueue(exchangeId, data, timeoutSeconds, retryCount, priority);
        }

        public void AbortMessageExchanges(ushort[] exchangeIds)
        {
            Link link = OpenLink();
            if (link != null)
                link.Abort(exchangeIds);
        }

        /// <summary>Drops the pending exchanges and does the Connect handshake again (raising Connected).</summary>
        public void ReconnectSession()
        {
            Link link = OpenLink();
            if (link != null)
                link.RequestReconnect();
        }

        /// <summary>Stops the session, hangs up a call (pause, "+++", pause, "ATH\r"; about 1.1 s) and closes the port.</summary>
        public void CloseSession()
        {
            Link link;
            lock (_lock)
            {
                link = _link;
                _link = null;
            }
            if (link == null)
                return;
            bool hungUp = link.Stop();
            if (hungUp)
                RaiseCallStatus(TelephoneCallStatus.Disconnected);
        }

        private void Start(Link link)
        {
            CloseSession();
            link.Open();
            lock (_lock)
                _link = link;
            link.Start();
        }

        private Link OpenLink()
        {
            lock (_lock)
                return _link;
        }

        private Link CurrentLink()
        {
            Link link = OpenLink();
            if (link == null)
                throw new InvalidOperationException("No serial session is open.");
            return link;
        }

        private void RaiseCallStatus(TelephoneCallStatus status)
        {
            Raise(TelephoneCallStatusChanged, status);
        }

        private void Raise(Delegate handler, params object[] args)
        {
            if (handler == null)
                return;
            if (_synchronizingObject != null)
                _synchronizingObject.BeginInvoke(handler, args);
            else
                handler.DynamicInvoke(args);
        }

        private sealed class Exchange
        {
            public ushort Id;
            public byte[] Frame;
            public TimeSpan Timeout;
            public int RetriesLeft; // -1 = forever
            public ushort Priority;
            public long Order;
            public DateTime Deadline;
        }

        /// <summary>One open port and the thread that serves it.</summary>
        private sealed class Link
        {
            public const int TelephoneBaudRate = 9600;
            private const byte RetryForever = 255;
            private const int ConnectWaitMilliseconds = 400;
            private const int DialTimeoutMilliseconds = 15000;
            private const int PollMilliseconds = 2;
            private const int GuardMilliseconds = 500;

            private readonly SharedSerialClient _owner;
            private readonly string _portName;
            private readonly int[] _baudRates;
            private readonly string _telephoneNumber;
            private readonly object _sync = new object();
            private readonly List<Exchange> _queued = new List<Exchange>();
            private readonly List<Exchange> _inFlight = new List<Exchange>();
            private readonly FrameReader _frames = new FrameReader();
            private readonly byte[] _readBuffer = new byte[4096];
            private SerialPort _port;
            private Thread _thread;
            private volatile bool _stopped;
            private volatile bool _callConnected;
            private bool _connected;
            private bool _reconnectRequested;
            private int _goodBaudRate;
            private int _window = 1;
            private long _order;

            public Link(SharedSerialClient owner, string portName, int[] baudRates, string telephoneNumber)
            {
                _owner = owner;
                _portName = portName;
                _baudRates = baudRates;
                _telephoneNumber = telephoneNumber;
            }

            public void Open()
            {
                // a socat pty link (for example /tmp/x/dev1) opens as it is
                _port = new SerialPort(_portName, _baudRates[0], Parity.None, 8, StopBits.One);
                _port.Handshake = System.IO.Ports.Handshake.None;
                _port.WriteTimeout = 1000;
                _port.Open();
                _port.DiscardInBuffer();
            }

            public void Start()
            {
                _thread = new Thread(Run) {IsBackground = true, Name = "SharedSerialClient " + _portName};
                _thread.Start();
            }

            /// <summary>Stops the thread and closes the port; true when a call was hung up.</summary>
            public bool Stop()
            {
                _stopped = true;
                if (_thread != null && _thread != Thread.CurrentThread)
                    _thread.Join(2000);
                bool hangUp = _callConnected;
                try
                {
                    if (hangUp)
                    {
                        Thread.Sleep(GuardMilliseconds); // "+++" only counts with silence around it
                        WriteText("+++");
                        Thread.Sleep(GuardMilliseconds);
                        WriteText("ATH\r");
                        Thread.Sleep(100);
                    }
                }
                catch (Exception)
                {
                    // the port is going anyway
                }
                _callConnected = false;
                _port.Close();
                return hangUp;
            }

            public void Enqueue(ushort id, byte[] data, float timeoutSeconds, byte retryCount, ushort priority)
            {
                var exchange = new Exchange
                {
                    Id = id,
                    Frame = SerialFrame.Encode(SerialFrame.Request, id, data),
                    Timeout = TimeSpan.FromSeconds(timeoutSeconds),
                    RetriesLeft = retryCount == RetryForever ? -1 : retryCount,
                    Priority = priority
                };
                lock (_sync)
                {
                    exchange.Order = _order++;
                    _queued.Add(exchange);
                }
            }

            public void Abort(ushort[] ids)
            {
                lock (_sync)
                {
                    _queued.RemoveAll(e => Array.IndexOf(ids, e.Id) >= 0);
                    _inFlight.RemoveAll(e => Array.IndexOf(ids, e.Id) >= 0);
                }
            }

            public void RequestReconnect()
            {
                lock (_sync)
                    _reconnectRequested = true;
            }

            private void Run()
            {
                try
                {
                    if (_telephoneNumber != null && !Dial())
                        return;
                    while (!_stopped)
                    {
                        bool connected;
                        lock (_sync)
                        {
                            if (_reconnectRequested)
                            {
                                _reconnectRequested = false;
                                DropExchanges();
                            }
                            connected = _connected;
                        }
                        if (connected)
                            Serve();
                        else
                            Handshake();
                    }
                }
                catch (Exception ex)
                {
                    if (!_stopped)
                        Diagnostic(DiagnosticEventEnum.Debug, "Serial link on " + _portName + " stopped: " + ex.Message);
                }
            }

            private void DropExchanges()
            {
                _queued.Clear();
                _inFlight.Clear();
                _connected = false;
            }

            private bool Dial()
            {
                RaiseCallStatus(TelephoneCallStatus.Connecting);
                WriteText("ATD" + _telephoneNumber + "\r");
                DateTime until = DateTime.UtcNow.AddMilliseconds(DialTimeoutMilliseconds);
                var line = new StringBuilder();
                while (!_stopped && DateTime.UtcNow < until)
                {
                    int count = ReadAvailable();
                    for (int i = 0; i < count; i++)
                    {
                        char c = (char) _readBuffer[i];
                        if (c != '\r' && c != '\n')
                        {
                            line.Append(c);
                            continue;
                        }
                        string answer = line.ToString().Trim();
                        line.Clear();
                        if (answer.StartsWith("CONNECT", StringComparison.OrdinalIgnoreCase))
                        {
                            _callConnected = true;
                            RaiseCallStatus(TelephoneCallStatus.Connected);
                            return true;
                        }
                        if (answer == "NO CARRIER" || answer == "BUSY" || answer == "NO ANSWER" ||
                            answer == "NO DIALTONE" || answer == "ERROR")
                        {
                            RaiseCallStatus(TelephoneCallStatus.CallNotConnected);
                            return false;
                        }
                    }
                }
                RaiseCallStatus(TelephoneCallStatus.CallNotConnected);
                return false;
            }

            private void Handshake()
            {
                int[] rates = _goodBaudRate != 0 ? new[] {_goodBaudRate} : _baudRates;
                foreach (int baud in rates)
                {
                    if (_stopped)
                        return;
                    if (_port.BaudRate != baud)
                        _port.BaudRate = baud;
                    Write(SerialFrame.Encode(SerialFrame.Connect, 0,
                        new[] {(byte) (baud >> 24), (byte) (baud >> 16), (byte) (baud >> 8), (byte) baud}));
                    DateTime until = DateTime.UtcNow.AddMilliseconds(ConnectWaitMilliseconds);
                    while (!_stopped && DateTime.UtcNow < until)
                    {
                        byte[] body = ReadFrame();
                        if (body == null || body[0] != SerialFrame.ConnectReply)
                            continue;
                        if (body.Length < SerialFrame.MinimumBodyLength + 5)
                        {
                            Diagnostic(DiagnosticEventEnum.FramingErrorCount, "Short ConnectReply");
                            continue;
                        }
                        byte maxExchangeCount = body[3];
                        var maxDeviceIn = (ushort) ((body[4] << 8) | body[5]);
                        var maxDeviceOut = (ushort) ((body[6] << 8) | body[7]);
                        lock (_sync)
                        {
                            if (_reconnectRequested)
                                return; // asked to start over: the next round drops the exchanges
                            _connected = true;
                            _goodBaudRate = baud;
                            _window = Math.Max(1, (int) maxExchangeCount);
                        }
                        if (!_stopped)
                            _owner.Raise(_owner.Connected, true, maxExchangeCount, maxDeviceIn, maxDeviceOut);
                        return;
                    }
                }
                Diagnostic(DiagnosticEventEnum.Debug, "No Connect reply on " + _portName + " at " +
                    String.Join(", ", rates) + " baud; trying again.");
            }

            /// <summary>One round: send what the window allows, take a frame in, check the timeouts.</summary>
            private void Serve()
            {
                var toSend = new List<Exchange>();
                lock (_sync)
                {
                    while (_inFlight.Count < _window && _queued.Count > 0)
                    {
                        Exchange next = _queued[0];
                        foreach (Exchange e in _queued)
                            if (e.Priority < next.Priority || (e.Priority == next.Priority && e.Order < next.Order))
                                next = e;
                        _queued.Remove(next);
                        next.Deadline = DateTime.UtcNow + next.Timeout;
                        _inFlight.Add(next);
                        toSend.Add(next);
                    }
                }
                foreach (Exchange e in toSend)
                    Write(e.Frame);

                byte[] body = ReadFrame();
                if (body != null)
                    Handle(body);
                CheckTimeouts();
            }

            private void Handle(byte[] body)
            {
                if (body[0] == SerialFrame.Reply)
                {
                    ushort id = SerialFrame.ExchangeId(body);
                    bool pending;
                    lock (_sync)
                        pending = _inFlight.RemoveAll(e => e.Id == id) > 0;
                    if (pending && !_stopped)
                        _owner.Raise(_owner.MessagesExchanged, id, SerialFrame.Payload(body), DateTime.Now);
                }
                else if (body[0] == SerialFrame.Resend)
                {
                    Exchange last = null;
                    lock (_sync)
                    {
                        if (_inFlight.Count > 0)
                        {
                            last = _inFlight[_inFlight.Count - 1];
                            last.Deadline = DateTime.UtcNow + last.Timeout;
                        }
                    }
                    if (last != null)
                        Write(last.Frame);
                    Diagnostic(DiagnosticEventEnum.DeviceInitiatedResend,
                        last != null ? "Device asked for exchange " + last.Id + " again" : "Device asked for a resend; nothing pending");
                }
            }

            private void CheckTimeouts()
            {
                var resend = new List<Exchange>();
                bool lost = false;
                lock (_sync)
                {
                    DateTime now = DateTime.UtcNow;
                    foreach (Exchange e in _inFlight)
                    {
                        if (now < e.Deadline)
                            continue;
                        if (e.RetriesLeft == 0)
                        {
                            lost = true;
                            break;
                        }
                        if (e.RetriesLeft > 0)
                            e.RetriesLeft--;
                        e.Deadline = now + e.Timeout;
                        resend.Add(e);
                    }
                    if (lost)
                        DropExchanges();
                }
                if (lost)
                {
                    Diagnostic(DiagnosticEventEnum.Debug, "Device on " + _portName + " stopped answering; reconnecting.");
                    if (!_stopped)
                        _owner.Raise(_owner.Reconnecting);
                    return;
                }
                foreach (Exchange e in resend)
                {
                    Write(e.Frame);
                    Diagnostic(DiagnosticEventEnum.Resend, "Exchange " + e.Id + " resent");
                }
            }

            /// <summary>The next well-formed frame body, or null after one short poll; bad frames are counted.</summary>
            private byte[] ReadFrame()
            {
                byte[] body = _frames.Next();
                if (body == null)
                {
                    int count = ReadAvailable();
                    if (count == 0)
                        return null;
                    _frames.Add(_readBuffer, count);
                    body = _frames.Next();
                }
                if (body == null)
                    return null;
                if (body.Length < SerialFrame.MinimumBodyLength || body[0] < SerialFrame.Connect || body[0] > SerialFrame.Resend)
                {
                    Diagnostic(DiagnosticEventEnum.FramingErrorCount, "Unparsable frame of " + body.Length + " bytes");
                    return null;
                }
                if (!SerialFrame.HasValidCrc(body))
                {
                    Diagnostic(DiagnosticEventEnum.CorruptCount, "Frame with a bad CRC");
                    return null;
                }
                return body;
            }

            private int ReadAvailable()
            {
                int available = _port.BytesToRead;
                if (available == 0)
                {
                    Thread.Sleep(PollMilliseconds);
                    return 0;
                }
                return _port.Read(_readBuffer, 0, Math.Min(available, _readBuffer.Length));
            }

            private void Write(byte[] frame)
            {
                try
                {
                    _port.Write(frame, 0, frame.Length);
                }
                catch (TimeoutException)
                {
                    Diagnostic(DiagnosticEventEnum.Debug, "Write to " + _portName + " timed out");
                }
            }

            private void WriteText(string text)
            {
                Write(Encoding.ASCII.GetBytes(text));
            }

            private void Diagnostic(DiagnosticEventEnum kind, string message)
            {
                if (!_stopped)
                    _owner.Raise(_owner.DiagnosticEvent, kind, message);
            }

            private void RaiseCallStatus(TelephoneCallStatus status)
            {
                if (!_stopped)
                    _owner.RaiseCallStatus(status);
            }
        }
    }
}
