/*
 * Parses a byte stream into framed packets on a background thread and hands each payload to a
 * listener. A frame is a channel-type byte, a two-byte high-then-low length and that many payload
 * bytes; a state delegate consumes one byte at a time and switches to the next state. Request
 * frames go to AcceptMessage and Connect frames to AcceptConnect, while an unknown type byte, end
 * of stream or I/O error goes to AcceptTransportError. Dispose ends the loop at its next check,
 * after the current blocking read returns, and detaches the listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Obtanix.Utility;

namespace Obtanix.Servlink.Tcp
{
    public sealed class Reader
    {
        public interface IListener
        {
            void AcceptConnect(DataStream serviceData);
            void AcceptMessage(DataStream serviceData);
            void AcceptTransportError();
        }

        public const int MinimumReplyPacketSize = 3;

        private readonly StateDelegate _startState;
        private StateDelegate _currentState;
        private IListener _listener;
        /// <summary>
        /// Volatile so the null written by Dispose on another thread is seen by the loop condition
        /// in Run.
        /// </summary>
        private volatile Thread _readerThread;
        private readonly Stream _input;
        private readonly StateDelegate _dataSizeHighState;
        private readonly StateDelegate _dataSizeLowState;
        private readonly StateDelegate _serviceDataState;
        /// <summary>
        /// Replaced with a fresh stream at each frame start, since the previous stream was handed
        /// to the listener.
        /// </summary>
        private DataStream _serviceDataStream = new MemoryDataStream(false, true);
        private int _datasize;
        private Packet.TypeId _channelId;

        public Reader(Stream input, IListener listener)
        {
            _listener = listener;
            _input = input;
            // A timeout of Int32.MaxValue milliseconds makes each read wait practically without
            // limit.
            _input.ReadTimeout = Int32.MaxValue;

            // Each state delegate is created once and reused on every switch instead of allocating
            // per byte.
            _startState = StartState;
            _dataSizeHighState = DataSizeHighState;
            _dataSizeLowState = DataSizeLowState;
            _serviceDataState = ServiceDataState;
            
            _currentState = _startState;

            if (_input != null)
            {
                _input.Flush();
                _readerThread = new Thread(Run);
                _readerThread.Name = GetType().FullName + "_readerThread";
                // A background thread does not keep the process alive.
                _readerThread.IsBackground = true;
                _readerThread.Start();
            }
        }

        public void Dispose()
        {
            _readerThread = null;
            _listener = null;
        }

        private void Run()
        {
            try
            {
                while (_readerThread != null)
                {
                    try
                    {
                        int value = _input.ReadByte();
                        
                        // ReadByte returns -1 at end of stream, which is reported as a transport
                        // error and ends the thread.
                        if (value == -1)
                        {
                            // Connection lost
                            IndicateTransportError();
                            return;
                        }

                        _currentState(value);
                    }
                    catch (IOException e)
                    {
                        // Only an IOException wrapping a socket timeout is swallowed and the loop
                        // keeps reading; any other one is rethrown to the outer handler.
                        SocketException socketException = e.InnerException as SocketException;
                        if (socketException == null || 
                            socketException.SocketErrorCode != SocketError.TimedOut)
                        {
                            throw;
                        }
                    }
                }                
            }
            catch (ThreadInterruptedException)
            {

            }
            catch (IOException)
            {
                // Rethrown I/O errors end the thread with a transport error, while an interrupt
                // ends it silently.
                IndicateTransportError();
            }
            catch (Exception e)
            {
                // Any other exception ends the thread after tracing it, without notifying the
                // listener.
                Trace.WriteLine(e, "TCP");
                if (e.InnerException != null)
                {
                    Trace.WriteLine(e.InnerException, "TCP");
                }
            }
        }

        private void StartState(int inValue)
        {
            // The byte must be a defined TypeId value; otherwise the state stays at start, so the
            // next byte is again read as a type byte.
            if (!Enum.IsDefined(typeof (Packet.TypeId), inValue))
            {
                Trace.WriteLine(this, "Unexpected channelId or channel error: " + inValue);
                IndicateTransportError();
            }
            else
            {
                _channelId = (Packet.TypeId)inValue;
                _serviceDataStream = new MemoryDataStream(false, true);
                _currentState = _dataSizeHighState;
            }
        }

        private void DataSizeHighState(int inValue)
        {
            // High byte of the length; for bytes 0x01 then 0x2C, DataSizeLowState computes 1 << 8
            // | 44 = 300.
            _datasize = inValue;
            _currentState = _dataSizeLowState;
        }

        private void DataSizeLowState(int inValue)
        {
            _datasize <<= 8;
            _datasize |= inValue;
            _currentState = _serviceDataState;
            // A zero-length frame is dispatched at once with an empty payload and never enters the
            // payload state.
            if (_datasize == 0)
            {
                _currentState = _startState;
                IndicateParseResult();
            }
        }

        private void ServiceDataState(int inValue)
        {
            //if the buffer is already full, then dont' write anything
            if (_serviceDataStream.Length < _datasize)
            {
                _serviceDataStream.WriteUInt8((byte)inValue);
            }

            // With a length of 300, the frame is dispatched on the 300th payload byte and the next
            // byte starts a new frame.
            if (_serviceDataStream.Length == _datasize)
            {
                _currentState = _startState;
                IndicateParseResult();
            }
        }

        private void IndicateParseResult()
        {
            if (_listener == null)
            {
                return;
            }

            // Rewound so the listener reads the payload from its first byte.
            _serviceDataStream.Position = 0;

            // Frames of any other defined type are parsed and then dropped.
            switch (_channelId)
            {
                case Packet.TypeId.Request:
                    _listener.AcceptMessage(_serviceDataStream);
                    break;

                case Packet.TypeId.Connect:
                    _listener.AcceptConnect(_serviceDataStream);
                    break;
            }            
        }

        private void IndicateTransportError()
        {
            if (_listener != null)
            {
                _listener.AcceptTransportError();
            }
        }

        /// <summary>
        /// Each state receives one byte from ReadByte, a value from 0 to 255.
        /// </summary>
        private delegate void StateDelegate(int inValue);
    }
}
