// Stand-in for a Servlink ECU (not the real device), and the digital-authenticator key calculator beside it.
using System;
using System.Globalization;
using System.Threading;

namespace ServlinkDevice
{
    public static class Program
    {
        private const string Usage =
            "usage: ServlinkDevice <device.json> [--tcp <port>] [--serial <pty path>]...\n" +
            "       ServlinkDevice key <seed> <secret>     (digital authenticator: prints the key for a seed)";

        public static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "key")
            {
                uint seed, secret;
                if (!uint.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out seed)
                    || !uint.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out secret))
                {
                    Console.Error.WriteLine("seed and secret are unsigned 32-bit decimal numbers");
                    return 2;
                }
                Console.WriteLine(Device.Key(seed, secret).ToString(CultureInfo.InvariantCulture));
                return 0;
            }
            if (args.Length < 3 || args.Length % 2 == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            Device device = Device.Load(args[0]);
            device.Logged += Console.WriteLine;
            for (int i = 1; i < args.Length; i += 2)
            {
                if (args[i] == "--tcp")
                {
                    device.ListenTcp(int.Parse(args[i + 1], CultureInfo.InvariantCulture));
                }
                else if (args[i] == "--serial")
                {
                    device.OpenSerial(args[i + 1]);
                }
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
