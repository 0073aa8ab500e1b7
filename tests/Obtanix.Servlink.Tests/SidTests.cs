/*
 * Checks how a session obtains the device's interface description: by downloading the SID file
 * through GetSidFromDevice into a Provider's folder, or by building it from the symbol table with
 * ServlinkSidDocument.CreateSidFromSymbolTable. Provider records each progress count and the
 * reported total while the reader writes the file. SymbolDevice builds a JSON device definition
 * from symbol entries and a supported-functions list; ReadSymbolTable connects to that device,
 * starts the table read, waits for its first callback, then checks no second one follows. Describe
 * reduces a descriptor to one line so whole tables compare as string arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Obtanix.Servlink.Tests
{
    /// <summary>The device's interface description, from its SID file or its symbol table.</summary>
    public class SidTests
    {
        /// <summary>A caller's provider: the SID file goes into a folder of its own, named after the application id.</summary>
        private sealed class Provider : ISidDocumentProvider
        {
            /// <summary>
            /// A fresh folder per provider, created on the first read.
            /// </summary>
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "sid-" + Guid.NewGuid().ToString("N"));
            public readonly List<int> Progress = new List<int>();
            public uint Total;

            public void ReadSidFile(ISidReader sidReader, ApplicationIdentifier applicationId)
            {
                Directory.CreateDirectory(Folder);
                // Keeps the latest total and one count per call, and returns false each time.
                sidReader.ProgressChanged += (total, count) => { Total = total; Progress.Add(count); return false; };
                // The file is named after the application id; the tests look for DEMOAPP-1.sid
                // there.
                sidReader.Read(Path.Combine(Folder, applicationId.ToString()));
            }
        }

        [Fact]
        public void SidFromDeviceIsWrittenAsXmlAndTakenBySession()
        {
            // The device's TCP out buffer is set to 100, and the test expects the file to arrive
            // with more than one progress report.
            using (var rig = new Rig(c => c.Tcp.OutBuffer = 100))
            {
                var provider = new Provider();
                string failure = null;
                bool connected = false;
                bool reading = false;
                ISession session = rig.BuildSession(true, s =>
                {
                    // reading keeps GetSidFromDevice's return value: true here, where the device
                    // has a SID.
                    s.SidRequested += x => reading = x.GetSidFromDevice(provider, m => failure = m);
                    s.Connected += (x, again) => connected = true;
                });
                Assert.True(Rig.WaitFor(() => connected || failure != null), "no SID");
                Assert.Null(failure);
                Assert.True(reading && session.IsSidAvailable);

                string file = Path.Combine(provider.Folder, "DEMOAPP-1.sid");
                // The written file matches the device's SID text exactly.
                Assert.Equal(File.ReadAllText(Path.Combine(Rig.DeviceFolder, "DEMOAPP-1.sid")), File.ReadAllText(file));
                Assert.True(provider.Progress.Count > 1);
                // The final count equals the total.
                Assert.Equal((int)provider.Total, provider.Progress.Last());

                ISidDocument sid = Assert.IsType<SidDocument>(session.SidDocument);
                // Six parameters; Speed.Setpoint is checked in detail: handle 0x1001, float,
                // maximum 5000, non-volatile group 1.
                Assert.Equal(6, sid.ParameterDescriptors.Count);
                var setpoint = (ParameterDescriptor)sid.ParameterDescriptors[new ParameterName("Speed.Setpoint")];
                Assert.Equal(0x1001u, setpoint.CommunicationProperties.ServlinkHandle);
                Assert.IsType<FloatDescriptor>(setpoint.DataTypeDescriptor);
                Assert.Equal("5000", setpoint.Maximum.Value.Text);
                Assert.Equal(1u, setpoint.NonVolatileGroupId);
                Assert.Equal(NonVolatileProtocolType.Native, sid.NonVolatileProtocol);
                Directory.Delete(provider.Folder, true);
            }
        }

        [Theory]
        [InlineData("<Sid name=\"OTHERAPP-2\"/>", "Invalid SID file. SID identifier does not match SID file name.")]
        [InlineData("<Sid><Parameter/></Sid>", "Invalid SID file: Missing attribute name of <Sid>")]
        public void WrongSidCallsFailedAndDisposesTheSession(string xml, string message)
        {
            // A temporary file holding the bad XML serves as the device's SID.
            string deviceSid = Path.GetTempFileName();
            File.WriteAllText(deviceSid, xml);
            using (var rig = new Rig(c => c.Sid = deviceSid))
            {
                var provider = new Provider();
                string failure = null;
                bool connected = false;
                ISession session = rig.BuildSession(true, s =>
                {
                    s.SidRequested += x => x.GetSidFromDevice(provider, m => failure = m);
                    s.Connected += (x, again) => connected = true;
                });
                Assert.True(Rig.WaitFor(() => failure != null), "failed not called");
                // The failure text is the parser's message with a pointer to the diagnostic log
                // appended.
                Assert.Equal(message + " See the diagnostic log for more information.", failure);
                Assert.True(Rig.WaitFor(() => session.IsDisposed));
                Assert.False(connected);
                // Nothing is left under the application id's name.
                Assert.False(File.Exists(Path.Combine(provider.Folder, "DEMOAPP-1.sid")));
            }
            // Deleted only after the rig is disposed.
            File.Delete(deviceSid);
        }

        [Fact]
        public void DeviceWithoutSidIsDescribedFromItsSymbolTable()
        {
            // A device without a SID: GetSidFromDevice returns false and the session is described
            // from its symbol table instead.
            using (var rig = new Rig(c => c.Sid = null))
            {
                bool? reading = null;
                bool connected = false;
                ISession session = rig.BuildSession(true, s =>
                {
                    s.SidRequested += x => reading = x.GetSidFromDevice(new Provider(), m => { });
                    s.Connected += (x, again) => connected = true;
                });
                Assert.True(Rig.WaitFor(() => reading != null), "SidRequested not raised");
                Assert.False(reading.Value);
                Assert.False(session.IsSidAvailable);
                Assert.True(session.IsSymbolTableSupported);

                ISidDocument sid = null;
                // No progress handler; the finished callback hands the document to the session,
                // which lets the connection complete.
                rig.Run(() => ServlinkSidDocument.CreateSidFromSymbolTable(session, null,
                    (doc, warnings) => { sid = doc; session.SidDocument = doc; }, e => { }));
                Assert.True(Rig.WaitFor(() => connected), "not connected");
                Assert.Same(sid, session.SidDocument);
                Assert.Equal(6, sid.ParameterDescriptors.Count);
            }
        }

        /// <summary>
        /// Single quotes become double quotes in SymbolDevice. Handle 14 repeats the name U8, so it
        /// is dropped with a warning: 14 entries give 13 descriptors.
        /// </summary>
        private const string AllTypes = @"
            { 'name': 'B', 'handle': 1, 'type': 'bool', 'access': 'rw' },
            { 'name': 'I8', 'handle': 2, 'type': 'int8', 'access': 'rw', 'min': -5, 'max': 5 },
            { 'name': 'U8', 'handle': 3, 'type': 'uint8', 'access': 'rw', 'min': 1, 'max': 200 },
            { 'name': 'I16', 'handle': 4, 'type': 'int16', 'access': 'rw', 'min': -300, 'max': 300 },
            { 'name': 'U16', 'handle': 5, 'type': 'uint16', 'access': 'rw', 'min': 0, 'max': 60000 },
            { 'name': 'I32', 'handle': 6, 'type': 'int32', 'access': 'rw', 'min': -70000, 'max': 70000 },
            { 'name': 'U32', 'handle': 7, 'type': 'uint32', 'access': 'rw', 'min': 0, 'max': 4000000000 },
            { 'name': 'F', 'handle': 8, 'type': 'float', 'access': 'rw', 'min': -1.5, 'max': 2.25 },
            { 'name': 'X', 'handle': 9, 'type': 'fixed', 'access': 'rw', 'min': -2.5, 'max': 100.25 },
            { 'name': 'S', 'handle': 10, 'type': 'string', 'access': 'rw', 'maxLength': 8 },
            { 'name': 'T', 'handle': 11, 'type': 'timer', 'access': 'rw', 'min': 10, 'max': 60000 },
            { 'name': 'W', 'handle': 12, 'type': 'wgtime', 'access': 'rw', 'min': 0, 'max': 2000000000 },
            { 'name': 'R', 'handle': 13, 'type': 'float', 'access': 'r' },
            { 'name': 'U8', 'handle': 14, 'type': 'int32', 'access': 'r' }";

        /// <summary>
        /// One readable int8 symbol, enough to make the table reads necessary.
        /// </summary>
        private const string OneSymbol = "{ 'name': 'A', 'handle': 1, 'type': 'int8', 'access': 'r' }";

        private static string SymbolDevice(string symbols, string supportedFunctions)
        {
            // supportedFunctions is inserted as raw JSON, either null or an array; the out buffer
            // of 64 is small enough that the table is expected to arrive in several pages.
            return ("{ 'controlId': 'SYM-1', 'applicationId': 'SYMAPP-1', 'tcp': { 'inBuffer': 512, 'outBuffer': 64 }, "
                + "'supportedFunctions': " + supportedFunctions + ", 'symbols': [" + symbols + "] }").Replace('\'', '"');
        }

        /// <summary>
        /// Example: I8 is an int8 with min -5, so MinimumValue &lt; 0 gives "(s", ByteCount 1 × 8
        /// gives 8, and the line reads "I8 Integer(s8) ReadWrite -5..5". The sign comes from the
        /// minimum, so U16 with min 0 shows "(u". A type without bounds ends in "..".
        /// </summary>
        private static string Describe(ParameterDescriptor d)
        {
            var integer = d.DataTypeDescriptor as IntegerDescriptor;
            return d.Name + " " + d.DataTypeDescriptor.GetType().Name.Replace("Descriptor", "")
                + (integer == null ? "" : (integer.MinimumValue < 0 ? "(s" : "(u") + integer.ByteCount * 8 + ")") + " " + d.Access
                + " " + d.Minimum + ".." + d.Maximum;
        }

        /// <summary>CreateSidFromSymbolTable on a session to the rig's device; returns a while after its first callback.</summary>
        private static List<string> ReadSymbolTable(Rig rig, List<int> progress, out ISidDocument sid, out string error)
        {
            ISession session = rig.Connect();
            ISidDocument document = null;
            List<string> warnings = null;
            string failure = null;
            int callbacks = 0;
            rig.Run(() => ServlinkSidDocument.CreateSidFromSymbolTable(session,
                (total, count) => { progress.Add(count); return false; },
                (doc, w) => { document = doc; warnings = w; callbacks++; },
                e => { failure = e; callbacks++; }));
            Assert.True(Rig.WaitFor(() => callbacks > 0), "symbol table not read");
            // A further 300 ms with no second callback: finished and failed are exclusive.
            Assert.False(Rig.WaitFor(() => callbacks > 1, 300), "finished and failed both called");
            sid = document;
            error = failure;
            // Null when the failure callback was the one called.
            return warnings;
        }

        [Fact]
        public void SymbolTableGivesDescriptorsOfEveryTypeAndWarnsOfDuplicates()
        {
            using (var rig = new Rig(null, SymbolDevice(AllTypes, "null")))
            {
                var progress = new List<int>();
                ISidDocument sid;
                string error;
                List<string> warnings = ReadSymbolTable(rig, progress, out sid, out error);

                Assert.Null(error);
                Assert.Equal(new[] { "Duplicate symbol table entry ignored: U8" }, warnings);
                Assert.Equal(new ApplicationIdentifier("SYMAPP-1", ".sid"), sid.Identifier);
                Assert.Equal(new[]
                {
                    "B Boolean ReadWrite ..",
                    "I8 Integer(s8) ReadWrite -5..5",
                    "U8 Integer(u8) ReadWrite 1..200",
                    "I16 Integer(s16) ReadWrite -300..300",
                    "U16 Integer(u16) ReadWrite 0..60000",
                    "I32 Integer(s32) ReadWrite -70000..70000",
                    "U32 Integer(u32) ReadWrite 0..4000000000",
                    "F Float ReadWrite -1.5..2.25",
                    "X FixedReal ReadWrite -2.5..100.25",
                    "S String ReadOnly ..",
                    "T Timer ReadWrite 10..60000",
                    "W WgTime ReadWrite 0..2000000000",
                    "R Float ReadOnly .."
                }, sid.ParameterDescriptors.Values.Cast<ParameterDescriptor>()
                    .OrderBy(d => d.CommunicationProperties.ServlinkHandle).Select(Describe));

                // 14 entries give 15 progress counts, 0 through 14.
                Assert.Equal(Enumerable.Range(0, 15), progress);
                // More than one GetSymbolTable request shows the table was read in pages.
                Assert.True(rig.Device.LogLines.Count(l => l.StartsWith("GetSymbolTable begin=")) > 1, "read in one page");
            }
        }

        /// <summary>
        /// Empty table: no error and an empty document. Without GetSymbolTableSize the size request
        /// fails; with it but without GetSymbolTable the table request fails.
        /// </summary>
        [Theory]
        [InlineData("", "null", null)]
        [InlineData(OneSymbol, "['GetControlIdentifier', 'GetApplicationIdentifier']", "GetSymbolTableSize request failed.")]
        [InlineData(OneSymbol, "['GetControlIdentifier', 'GetApplicationIdentifier', 'GetSymbolTableSize']",
            "GetSymbolTable request failed.")]
        public void SymbolTableEndsInOneCallback(string symbols, string supportedFunctions, string expectedError)
        {
            using (var rig = new Rig(null, SymbolDevice(symbols, supportedFunctions)))
            {
                ISidDocument sid;
                string error;
                ReadSymbolTable(rig, new List<int>(), out sid, out error);
                Assert.Equal(expectedError, error);
                // An empty document exactly when no error is expected; after a failure sid is
                // null.
                Assert.Equal(expectedError == null, sid != null && sid.ParameterDescriptors.Count == 0);
            }
        }
    }
}
