/*
 * Drives FirmwareLoader end to end against the rig's device over a pseudo-terminal pair. Each test
 * first calls PlatformId, which opens the device on one end, connects a ServlinkSerialNetwork on
 * the other and asks the loader for the platform id. The test then starts the load on the rig's
 * loop and waits until the loader's finished or failed callback fires. Those two callbacks, set in
 * the constructor, only record into _finished and _failed, so every assertion follows a
 * Rig.WaitFor on those fields. The nested Image drives the writes itself, one block per
 * WriteFinished, and Dispose tears down the network before the rig and the pty it runs on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Firmware;
using Obtanix.Servlink.Programming;
using Obtanix.Servlink.Serial;
using ServlinkDevice;
using Xunit;

namespace Obtanix.Servlink.Tests
{
    /// <summary>
    /// A caller's firmware image loaded by FirmwareLoader over a serial network (socat pty pair) into the
    /// device stand-in, through its boot loader.
    /// </summary>
    public class FirmwareTests : IDisposable
    {
        /// <summary>
        /// Expected failure when the erase range ends 200 bytes short of the image, so the last
        /// bytes written fall outside the range the loader was asked to erase.
        /// </summary>
        private const string WriteFailed = "The device is unable to perform the application load: Servlink WriteToProgramMemory failure.";

        private readonly PtyPair _pty = new PtyPair();
        private readonly Rig _rig = new Rig(c => c.Serial.BaudRate = 0); // any rate: no baud search, quicker connects
        /// <summary>
        /// Progress texts the loader reports through StartLoading's first callback, kept in order
        /// of arrival.
        /// </summary>
        private readonly List<string> _states = new List<string>();
        private readonly FirmwareLoader _loader;
        /// <summary>
        /// Both are set by PlatformId; _session is captured from the network's SessionCreated
        /// event.
        /// </summary>
        private INetwork _network;
        private ISession _session;
        private bool _finished;
        /// <summary>
        /// Holds the loader's failure text, or the network's failure name if Connect fails, since
        /// both callbacks write this one field.
        /// </summary>
        private string _failed;
        /// <summary>
        /// Captured only when the boot loader is locked and the loader asks for a security login;
        /// stays null otherwise.
        /// </summary>
        private IProgrammingSecurityLoginOperationFactory _login;
        /// <summary>
        /// Sum of the byte counts reported through StartLoading's third callback.
        /// </summary>
        private int _written;

        public FirmwareTests()
        {
            _loader = new FirmwareLoader(() => _finished = true, message => _failed = message);
        }

        public void Dispose()
        {
            // The network is disposed through the rig's loop before the rig and the pty it depends
            // on go away; it is still null in a test that never calls PlatformId.
            if (_network != null)
                _rig.Run(() => _network.Dispose());
            _rig.Dispose();
            _pty.Dispose();
        }

        /// <summary>
        /// Rows: a locked and an unlocked boot loader loading cleanly, a key one above the right
        /// one, a key sent exactly as written, and an erase range cut 200 bytes short. Each row
        /// expects its failure text, or null for success.
        /// </summary>
        [Theory]
        [InlineData(true, null, 0u, null)]
        [InlineData(false, null, 0u, null)]
        [InlineData(true, "+1", 0u, "The key is invalid.")]
        [InlineData(true, "A5", 0u, "Invalid Key")]
        [InlineData(true, null, 200u, WriteFailed)]
        public void LoadsAnImageThroughTheBootLoader(bool locked, string key, uint eraseShort, string failure)
        {
            _rig.Device.Config.BootLoader.Locked = locked;
            var image = new Image();
            // With eraseShort 200, EraseEnd becomes 0x00080000 + 10240 - 1 - 200 = 0x00082737, so
            // the image's last 200 bytes lie past the erase range.
            image.EraseEnd -= eraseShort;
            // StartLoading takes no network, so the load runs over the session that is connected
            // here and handed to GetPlatformId.
            Assert.Equal("matched", PlatformId(image));

            // The second callback is the login handler. It computes the right key from the seed
            // and the device's boot secret, replaces it as the row asks, and logs in with the
            // loader's continue and fail methods as the outcome handlers.
            _rig.Run(() => _loader.StartLoading(_states.Add, factory =>
            {
                _login = factory;
                // The seed is offered as decimal text, so uint.Parse reads it directly.
                uint seed = uint.Parse(factory.SeedString);
                uint right = Device.Key(seed, _rig.Device.Config.BootLoader.BootSecret);
                // A null key sends the right one, and "+1" sends the right key plus one (1234
                // becomes 1235, and uint.MaxValue wraps to 0). Any other text is sent as given.
                factory.Key = key == null ? right.ToString() : key == "+1" ? (right + 1).ToString() : key;
                factory.SecurityLoginOperation.Login(_loader.ContinueLoadAfterSecurityLogin, _loader.SignalFailed);
            }, count => _written += count, null));
            Assert.True(Rig.WaitFor(() => _finished || _failed != null), "load neither finished nor failed");

            Assert.Equal(failure, _failed);
            Assert.Equal(failure == null, _finished);
            // A login is asked for only when the boot loader is locked.
            Assert.Equal(locked, _login != null);
            // All three progress texts arrive in this order in every row, the failing rows
            // included.
            Assert.Equal(new[] { "Shutting Down Device...", "Preparing Device Memory...", "Connecting to Bootloader..." }, _states);
            Assert.Contains(_rig.Device.LogLines, l => l.StartsWith("Shutdown into=DEMOBOOT-1"));
            Assert.Contains(_rig.Device.LogLines, l => l.StartsWith("GetApplicationIdentifier id=DEMOBOOT-1"));
            if (failure == null)
            {
                Assert.Equal(image.Bytes.Length, _written);
                // The expected checksum is the unsigned sum of all bytes, wrapping past 32 bits,
                // written as 0x plus eight upper-case hex digits; for example, bytes 0xFF and 0x02
                // give 0x00000101.
                string sum = "0x" + image.Bytes.Aggregate(0u, (s, b) => s + b).ToString("X8");
                Assert.Contains("EndProgramming bytes=10240 checksum=" + sum + " -> 0x00", _rig.Device.LogLines);
                Assert.Equal(10240, _rig.Device.ProgrammedByteCount);
                Assert.False(_rig.Device.InBootLoader);
                // A clean load leaves the network with no sessions.
                Assert.Empty(_network.Sessions);
            }
            else
            {
                Assert.DoesNotContain(_rig.Device.LogLines, l => l.StartsWith("EndProgramming"));
            }
        }

        /// <summary>
        /// PROD-42 is the only id Image.IsCompatible accepts. When the device's supported functions
        /// are cut to the two identifier requests, the expected answer is matched even for PROD-7.
        /// </summary>
        [Theory]
        [InlineData("PROD-42", true, "matched")]
        [InlineData("PROD-7", true, "mismatched")]
        [InlineData("PROD-7", false, "matched")]
        public void PlatformIdAsksTheFirmware(string productId, bool supported, string expected)
        {
            _rig.Device.Config.ProductId = productId;
            if (!supported)
                _rig.Device.Config.SupportedFunctions = new List<string> { "GetControlIdentifier", "GetApplicationIdentifier" };
            Assert.Equal(expected, PlatformId(new Image()));
        }

        [Theory]
        [InlineData(false, "The application program cannot be loaded.  The current security level is not authorized to shut down the device.")]
        [InlineData(true, "The application program cannot be loaded.  The attempt to shutdown the device failed.")]
        public void RefusedShutdownEndsTheLoad(bool refuse, string failure)
        {
            // Refusing Shutdown gives the "attempt ... failed" text, while locking it out at level
            // 2 gives the "not authorized" text.
            if (refuse)
                _rig.Device.Config.Refuse.Add("Shutdown");
            else
                _rig.Device.Config.Lockout["Shutdown"] = 2;
            Assert.Equal("matched", PlatformId(new Image()));
            _rig.Run(() => _loader.StartLoading(null, null, null, null));
            Assert.True(Rig.WaitFor(() => _failed != null), "loadFailed not called");
            Assert.Equal(failure, _failed);
            // After the shutdown fails, the device is not left in its boot loader and programming
            // never begins.
            Assert.False(_rig.Device.InBootLoader);
            Assert.DoesNotContain(_rig.Device.LogLines, l => l.StartsWith("BeginProgramming"));
        }

        [Fact]
        public void ALoadCancelledWhileTheBootSecurityIsQueriedIgnoresTheReply()
        {
            _rig.Device.Config.BootLoader.Locked = false;
            Assert.Equal("matched", PlatformId(new Image()));
            // The cancel is queued on the rig's loop with BeginInvoke rather than called from
            // inside the device's Logged handler.
            _rig.Device.Logged += line =>
            {
                if (line.StartsWith("SetSecurityLevel boot")) // the caller cancels before the reply comes
                    _rig.Loop.BeginInvoke((Action)(() => _loader.SignalFailed("cancelled")), null);
            };
            string thrown = null;
            // Records the first exception, even a caught one, whose stack passes through
            // FirmwareLoader; the ?? keeps later exceptions from replacing it.
            EventHandler<FirstChanceExceptionEventArgs> watch = (s, e) =>
                thrown = thrown ?? ((e.Exception.StackTrace ?? "").Contains("FirmwareLoader") ? e.Exception.ToString() : null);
            // The handler is process-wide, so it is removed in finally even when an assertion
            // throws.
            AppDomain.CurrentDomain.FirstChanceException += watch;
            try
            {
                _rig.Run(() => _loader.StartLoading(null, null, null, null));
                Assert.True(Rig.WaitFor(() => _failed != null), "load not cancelled");
                // Gives a late reply 500 ms to raise anything in the loader; thrown doubles as the
                // failure message, so the exception text shows if one was seen.
                Assert.False(Rig.WaitFor(() => thrown != null, 500), thrown);
            }
            finally
            {
                AppDomain.CurrentDomain.FirstChanceException -= watch;
            }
            Assert.Equal("cancelled", _failed);
            // The cancel stops the load before any program memory is written.
            Assert.DoesNotContain(_rig.Device.LogLines, l => l.StartsWith("WriteToProgramMemory"));
        }

        /// <summary>
        /// OnDeviceProgrammed is not overridden, so the call through the interface reaches
        /// ProgrammingAdapter's own handler and leaves Written as OnDataWritten set it.
        /// </summary>
        [Fact]
        public void AProgrammingAdapterSubclassHearsWhatItOverrides()
        {
            var listener = new WriteListener();
            ((IProgrammingListener)listener).OnDataWritten(0x80000);
            ((IProgrammingListener)listener).OnDeviceProgrammed();
            Assert.Equal(0x80000u, listener.Written);
        }

        private sealed class WriteListener : ProgrammingAdapter
        {
            public uint Written;

            public override void OnDataWritten(uint address)
            {
                Written = address;
            }
        }

        /// <summary>Connects the serial network and asks the loader for the platform id: "matched" or "mismatched".</summary>
        private string PlatformId(IFirmware image)
        {
            _rig.Device.OpenSerial(_pty.DevicePort);
            _network = new ServlinkSerialNetwork(new SharedSerialClient(_rig.Loop), _pty.Port, new Store(), _rig.Loop);
            _network.SessionCreated += s => _session = (ISession)s;
            _rig.Run(() => _network.Connect(false, name => _failed = name));
            Assert.True(Rig.WaitFor(() => _session != null && _session.IsConnected), "session did not connect");
            string answer = null;
            _rig.Run(() => _loader.GetPlatformId(image, _network, _session, () => answer = "matched", () => answer = "mismatched"));
            Assert.True(Rig.WaitFor(() => answer != null), "no platform id answer");
            return answer;
        }

        /// <summary>The caller's firmware: 10 KB at 0x00080000, erased as one range, written in blocks of 200 bytes.</summary>
        private sealed class Image : IFirmware
        {
            public const uint Base = 0x00080000;
            public readonly byte[] Bytes = new byte[10240];
            public uint EraseEnd = Base + 10240 - 1;
            private IFirmwareLoader _loader;
            private int _offset;

            public Image()
            {
                // A fixed seed gives the same bytes in every run, so the checksum in the device's
                // log is repeatable.
                new Random(16).NextBytes(Bytes);
            }

            public bool RequiresSoftBootLoading
            {
                get { return false; }
            }

            public bool IsCompatible(string productId)
            {
                return productId == "PROD-42";
            }

            public void Load(IFirmwareLoader loader)
            {
                _loader = loader;
                loader.PrepareForLoading(Base, EraseEnd);
            }

            public void PrepareFinished()
            {
                WriteFinished();
            }

            public void WriteFinished()
            {
                if (_offset == Bytes.Length)
                {
                    _loader.FinishLoad();
                    return;
                }
                // The loop sends 51 full blocks of 200 bytes and a last block of 10240 - 10200 =
                // 40 bytes.
                int count = Math.Min(200, Bytes.Length - _offset);
                byte[] block = new byte[count];
                Array.Copy(Bytes, _offset, block, 0, count);
                // For example, the third block starts at offset 400, so its address is 0x00080190.
                uint address = Base + (uint)_offset;
                _offset += count;
                _loader.Write(address, block, count);
            }
        }
    }
}
