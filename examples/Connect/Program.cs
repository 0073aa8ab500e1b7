/*
 * Connects to one device given as host and port on the command line, prints its network and
 * application ids, builds a SID document from its symbol table and reads the first parameter that
 * document describes. Main schedules session building on the event loop and then blocks on a
 * ManualResetEvent. Each way a run can end sets that event: a failed connect, a symbol table
 * error, or the finished read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Obtanix.DataAccess;
using Obtanix.Servlink;
using Obtanix.Sid;
using Obtanix.Tcp;

namespace Obtanix.Servlink.Examples
{
    /// <summary>
    /// Connects to a Servlink device over TCP, prints who it is and reads its first parameter.
    /// Usage: Connect &lt;host&gt; &lt;port&gt;
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Connect <host> <port>");
                // Exit code 2 marks wrong usage, apart from the 1 of a run that failed or got no
                // answer.
                return 2;
            }

            var done = new ManualResetEvent(false);
            // Stays 1 unless the read path sets 0; it is written from the loop's callbacks and
            // read only after WaitOne returns.
            int exitCode = 1;
            using (var loop = new EventLoop())
            {
                var factory = new Tcp.ApplicationProtocolFactory(loop, null);
                Action<Exception, string> connectFailed = (e, device) =>
                {
                    Console.WriteLine("Connect to " + device + " failed: " + e.Message);
                    done.Set();
                };
                Action<DataAccess.ISession> sessionCreated = session => session.Connected += (s, isReconnecting) =>
                {
                    Console.WriteLine("Device:      " + s.DeviceNetworkId);
                    Console.WriteLine("Application: " + s.ApplicationId);
                    ServlinkSidDocument.CreateSidFromSymbolTable((ISession)s, null,
                        (sid, warnings) => ReadFirstParameter(factory, s, sid, () => { exitCode = 0; done.Set(); }),
                        error => { Console.WriteLine("Symbol table: " + error); done.Set(); });
                };
                // BuildSessions runs on the loop through BeginInvoke, so connecting and every
                // callback happen there while Main only waits.
                loop.BeginInvoke((Action)(() => factory.BuildSessions(
                    new[] { new DeviceIdentifier(args[0], int.Parse(args[1])) }, false, connectFailed, sessionCreated, host => false)), null);

                // With no callback within 20 seconds, exitCode keeps 1; the loop is disposed when
                // the using block ends.
                if (!done.WaitOne(TimeSpan.FromSeconds(20)))
                    Console.WriteLine("No answer from " + args[0] + ":" + args[1]);
            }
            return exitCode;
        }

        private static void ReadFirstParameter(IApplicationProtocolFactory factory, DataAccess.ISession session, ISidDocument sid, Action finished)
        {
            // The body returns after the first descriptor, so only one parameter is read; with no
            // descriptors, finished runs at once and the exit code is 0.
            foreach (Sid.Descriptors.ParameterDescriptor descriptor in sid.ParameterDescriptors.Values)
            {
                var parameter = new ParameterDocumentBuilder(factory).Build(session).Parameter(descriptor);
                parameter.ValueUpdated += p =>
                {
                    Console.WriteLine(descriptor.Name.DisplayName + " = " + parameter.TextValue);
                    Console.WriteLine(session.CommunicationStatistics);
                    finished();
                };
                // Priority 0 is the most urgent, since a lower number is served first; the
                // printout and finished() wait for ValueUpdated.
                parameter.UpdateValue(0);
                return;
            }
            finished();
        }
    }
}
