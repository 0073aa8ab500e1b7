using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Obtanix.DataAccess;
using Obtanix.Servlink.Examples;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Tcp;
using ServlinkDevice;
using Xunit;

namespace Obtanix.Servlink.Tests
{
    /// <summary>
    /// A caller's set-up: an event loop as synchronizing object, the device stand-in in process on a free
    /// loopback port, and the library's TCP factory.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public static readonly string DeviceFolder = AppContext.BaseDirectory;

        /// <summary>The sample device's Counter: int32, read-only, handle 0x1004.</summary>
        public static readonly ParameterDescriptor Counter = new ParameterDescriptor("Counter",
            new CommunicationProperties(0x1004, null, null), "", AccessType.ReadOnly, new IntegerDescriptor(32, true), null, null, null);

        public readonly EventLoop Loop = new EventLoop();
        public readonly Device Device;
        public readonly Tcp.ApplicationProtocolFactory Factory;
        public int Port;
        public ISession Session;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "servlink-" + Guid.NewGuid().ToString("N"));

        public Rig(Action<DeviceConfig> configure = null, string deviceJson = null)
        {
            DeviceConfig config = DeviceConfig.Parse(deviceJson ?? File.ReadAllText(Path.Combine(DeviceFolder, "sample-device.json")));
            if (configure != null)
                configure(config);
            Device = new Device(config, DeviceFolder);
            Factory = new Tcp.ApplicationProtocolFactory(Loop, null);
        }

        /// <summary>Starts the device and builds a session to it (the rig disposes it); returns at once.</summary>
        public ISession BuildSession(bool sidRequired, Action<ISession> created)
        {
            Port = Device.ListenTcp(0);
            Run(() => Factory.BuildSessions(new[] { new DeviceIdentifier("127.0.0.1", Port) }, sidRequired,
                (e, id) => { throw new Xunit.Sdk.XunitException("connect failed: " + e.Message); },
                s =>
                {
                    Session = (ISession)s;
                    if (created != null)
                        created(Session);
                }, host => false));
            return Session;
        }

        /// <summary>Builds a session; returns once the session has told it is connected.</summary>
        public ISession Connect(bool sidRequired = false, Action<ISession> created = null)
        {
            bool connected = false; // IsConnected is true already while the SID is asked for
            ISession session = BuildSession(sidRequired, s =>
            {
                if (created != null)
                    created(s);
                s.Connected += (x, reconnecting) => connected = true;
            });
            Assert.True(WaitFor(() => connected), "session did not connect");
            return session;
        }

        /// <summary>Connects a session that is given the SID when it asks for one.</summary>
        public ISession ConnectWithSid(string xml)
        {
            string path = WriteSid(xml);
            return Connect(true, s => s.SidRequested += x => x.SidDocument = new SidDocument(path));
        }

        /// <summary>Writes a SID file into the rig's own folder (removed with the rig); returns its path.</summary>
        public string WriteSid(string xml, string fileName = "DEMOAPP-1.sid")
        {
            Directory.CreateDirectory(_folder);
            string path = Path.Combine(_folder, fileName);
            File.WriteAllText(path, xml);
            return path;
        }

        public void Run(Action action)
        {
            Loop.Invoke(action, new object[0]);
        }

        public T Run<T>(Func<T> function)
        {
            return (T)Loop.Invoke(function, new object[0]);
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        public void Dispose()
        {
            if (Session != null)
                Run(() => Session.Dispose());
            Device.Stop();
            Loop.Dispose();
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }
    }

    /// <summary>A socat pty pair in a folder of its own: the library opens Port, the device stand-in DevicePort.</summary>
    internal sealed class PtyPair : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "servlink-" + Guid.NewGuid().ToString("N"));
        public readonly string Port;
        public readonly string DevicePort;
        private readonly Process _socat;

        public PtyPair()
        {
            Directory.CreateDirectory(Folder);
            Port = Path.Combine(Folder, "a");
            DevicePort = Path.Combine(Folder, "b");
            _socat = Process.Start(new ProcessStartInfo("socat",
                "-d -d pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + DevicePort)
                { UseShellExecute = false, RedirectStandardError = true });
            Assert.True(Rig.WaitFor(() => File.Exists(Port) && File.Exists(DevicePort), 5000), "no pty pair");
        }

        public void Dispose()
        {
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>A caller's network properties store that keeps the defaults.</summary>
    internal sealed class Store : INetworkPropertiesStore
    {
        public INetworkProperties GetNetworkProperties(string networkName, INetworkProperties defaultProperties)
        {
            return defaultProperties;
        }
    }
}
