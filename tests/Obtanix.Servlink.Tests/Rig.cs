using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Obtanix.DataAccess;
using Obtanix.Servlink.Examples;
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

        public readonly EventLoop Loop = new EventLoop();
        public readonly Device Device;
        public readonly Tcp.ApplicationProtocolFactory Factory;
        public int Port;
        public ISession Session;

        public Rig(Action<DeviceConfig> configure = null, string deviceJson = null)
        {
            DeviceConfig config = DeviceConfig.Parse(deviceJson ?? File.ReadAllText(Path.Combine(DeviceFolder, "sample-device.json")));
            if (configure != null)
                configure(config);
            Device = new Device(config, DeviceFolder);
            Factory = new Tcp.ApplicationProtocolFactory(Loop, null);
        }

        /// <summary>Starts the device and builds a session to it; returns once the session has told it is connected.</summary>
        public ISession Connect(bool sidRequired = false, Action<ISession> created = null)
        {
            Port = Device.ListenTcp(0);
            ISession session = null;
            bool connected = false; // IsConnected is true already while the SID is asked for
            Run(() => Factory.BuildSessions(new[] { new DeviceIdentifier("127.0.0.1", Port) }, sidRequired,
                (e, id) => { throw new Xunit.Sdk.XunitException("connect failed: " + e.Message); },
                s =>
                {
                    session = (ISession)s;
                    if (created != null)
                        created(session);
                    session.Connected += (x, reconnecting) => connected = true;
                }, host => false));
            Assert.True(WaitFor(() => connected), "session did not connect");
            Session = session;
            return session;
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
