/*
 * Tests logic manager, structure and event status parameters against a simulated device. Each test
 * builds a Setup, which starts a Rig from a JSON device description and a matching SID file,
 * connects a session and builds the parameter document. Parameters are created and driven inside
 * Rig.Run, and results are awaited with Rig.WaitFor because reads, writes and status events finish
 * asynchronously. Assertions check both what the parameter reports and the values or log lines the
 * device holds, so the expected numbers depend on the device description and SID in Setup staying
 * consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using ServlinkDevice;
using Xunit;

namespace Obtanix.Servlink.Tests
{
    /// <summary>Logic manager, structure and event status parameters.</summary>
    public class StructuredParameterTests
    {
        /// <summary>
        /// Handles of the Pump.Config structure and the Logic1 logic manager, matching the device
        /// description and SID in Setup; the tests use them to read raw device values.
        /// </summary>
        private const uint PumpConfig = 0x3001, Logic1 = 0x4001;

        /// <summary>A device with a structure, a logic manager and an event list; its SID file; a session to it.</summary>
        private sealed class Setup : IDisposable
        {
            public readonly Rig Rig;
            public readonly Device Device;
            public readonly SidDocument Sid;
            public readonly ISession Session;
            public readonly IParameterDocument Document;

            /// <summary>
            /// structureAccess sets only the device's access, so "r" makes the device refuse writes
            /// that the SID still allows. selector false drops the selector handle on both sides.
            /// outBuffer limits the reply size, so event lists must be read in chunks.
            /// </summary>
            public Setup(string structureAccess = "rw", bool selector = true, int outBuffer = 512)
            {
                string sel = selector ? " selectorHandle='0x5004'" : "";
                // Single quotes are turned into double quotes at the end so the JSON can be
                // written inline. Logic1 has nine fields, and its sixth value 33 is read back as
                // Operator1 1 and Operator2 2.
                Rig = new Rig(null, (
                    "{ 'tcp': { 'outBuffer': " + outBuffer + " }, 'structures': [" +
                    " { 'name': 'Pump.Config', 'handle': '0x3001', 'access': '" + structureAccess + "', 'fields': ['uint16', 'float', 'string'], 'values': [7, 2.5, 'abc'] }," +
                    " { 'name': 'Logic1', 'handle': '0x4001', 'access': 'rw', 'fields': ['uint16','uint16','uint8','uint8','uint8','uint8','uint16','uint16','uint16']," +
                    " 'values': [100, 200, 0, 1, 2, 33, 10, 20, 30] } ]," +
                    " 'eventLists': [ { 'name': 'Events', 'handle': '0x5001', 'stateHandle': '0x5002', 'commandHandle': '0x5003'," +
                    " 'selectorHandle': '" + (selector ? "0x5004" : "0") + "', 'fields': ['int32', 'uint16']," +
                    " 'commands': [{ 'name': 'ClearAll', 'value': 1 }, { 'name': 'ClearSelected', 'value': 2, 'kind': 'clearSelected' }]," +
                    " 'events': [{ 'id': 11, 'values': [11, 500] }, { 'id': 12, 'values': [12, 501] }, { 'id': 13, 'values': [13, 502] }] }] }"
                    ).Replace('\'', '"'));
                Device = Rig.Device;
                // The SID event list adds a Source attribute with a fixed value that the device
                // does not send. ClearAll is marked all='true' and ClearSelected is not.
                Sid = new SidDocument(Rig.WriteSid(
                    "<Sid name='STRUCTAPP'>" +
                    "<Structure name='Pump.Config' handle='0x3001' access='rw'><Field type='uint16'/><Field type='float'/>" +
                    "<Field type='string' maxLength='8'/></Structure>" +
                    "<LogicManager name='Logic1' handle='0x4001'/>" +
                    "<EventList name='Events' handle='0x5001' stateHandle='0x5002' commandHandle='0x5003'" + sel + ">" +
                    "<Attribute name='Id' type='int32'/><Attribute name='Source' type='string' value='Pump'/>" +
                    "<Attribute name='Code' type='uint16'/>" +
                    "<Command name='ClearAll' value='1' all='true'/><Command name='ClearSelected' value='2'/></EventList></Sid>",
                    "STRUCTAPP.sid"));
                Session = Rig.Connect();
                // The document is built on the rig's thread after the session exists, because
                // parameters taken from it use that session.
                Document = Rig.Run(() => new ParameterDocumentBuilder(Rig.Factory).Build(Session));
            }

            /// <summary>
            /// Each access looks the descriptor up by name in the loaded SID.
            /// </summary>
            public StructureParameterDescriptor Structure { get { return Sid.StructureParameterDescriptors[new ParameterName("Pump.Config")]; } }
            public LogicManagerDescriptor LogicManager { get { return (LogicManagerDescriptor)Sid.LogicManagerDescriptors[new ParameterName("Logic1")]; } }
            public EventStatusDescriptor Events { get { return (EventStatusDescriptor)Sid.EventStatusDescriptors[new ParameterName("Events")]; } }

            public void Dispose()
            {
                Rig.Dispose();
            }
        }

        /// <summary>
        /// Starts a write on the rig's thread with a callback that stores its outcome, then blocks
        /// until that callback has run. Null is never returned, because a timeout fails the assert
        /// first.
        /// </summary>
        private static bool? Write(Rig rig, Action<WriteFinishedDelegate> write)
        {
            bool? result = null;
            rig.Run(() => write(ok => result = ok));
            Assert.True(Rig.WaitFor(() => result.HasValue), "write did not finish");
            return result;
        }

        [Fact]
        public void LogicManagerValueIsReadWrittenAndReadBack()
        {
            using (var s = new Setup())
            {
                ILogicManagerParameter p = s.Rig.Run(() => s.Rig.Factory.ParameterBuilder.LogicManagerParameter(s.LogicManager, s.Session, s.Document));
                int updated = 0, changed = 0;
                p.ValueUpdated += x => updated++;
                p.Changed += x => changed++;
                s.Rig.Run(() => p.UpdateValue(1));
                Assert.True(Rig.WaitFor(() => updated == 1));
                LogicManagerValue v = p.Value;
                // Ten values come from nine device fields: the operators byte 33 is split into
                // Operator1 1 and Operator2 2.
                Assert.Equal(new[] { 100, 200, 0, 1, 2, 1, 2, 10, 20, 30 }, new[] { v.DelayOn, v.DelayOff, v.Sign1, v.Sign2, v.Sign3,
                    v.Operator1, v.Operator2, v.Command1, v.Command2, v.Command3 });

                var n = new LogicManagerValue { DelayOn = 5, DelayOff = 6, Sign1 = 1, Operators = 0x42, Command1 = 77, Command3 = 99 };
                Assert.True(Write(s.Rig, done => p.WriteValue(n, done)));
                Assert.Equal(1, changed);
                // Operators 0x42 is stored as the single field 66, and the unset Sign2, Sign3 and
                // Command2 are written as 0.
                Assert.Equal(new[] { "5", "6", "1", "0", "0", "66", "77", "0", "99" }, s.Device.GetValues(Logic1));
                s.Rig.Run(() => p.UpdateValue(1));
                // The write itself raised ValueUpdated once, so this reread brings the count to 3.
                Assert.True(Rig.WaitFor(() => updated == 3));
                Assert.Equal(n.ToString(), p.Value.ToString());
            }
        }

        [Fact]
        public void LogicManagerWritesRunOneAfterTheOther()
        {
            using (var s = new Setup())
            {
                ILogicManagerParameter p = s.Rig.Run(() => s.Document.LogicManagerParameter(s.LogicManager));
                var results = new List<bool>();
                // Both writes are issued in one Run call, so the second is requested while the
                // first is still pending.
                s.Rig.Run(() =>
                {
                    p.WriteValue(new LogicManagerValue { DelayOn = 1 }, ok => results.Add(ok));
                    p.WriteValue(new LogicManagerValue { DelayOn = 2 }, ok => results.Add(ok));
                });
                Assert.True(Rig.WaitFor(() => results.Count == 2));
                Assert.Equal(new[] { true, true }, results);
                // The device ends up holding the second value, so the writes were applied in the
                // order they were issued.
                Assert.Equal("2", s.Device.GetValue(Logic1));
                Assert.Equal(2, p.Value.DelayOn);
            }
        }

        [Fact]
        public void StructureIsReadAndWritten()
        {
            using (var s = new Setup())
            {
                StructureParameter p = s.Rig.Run(() => s.Rig.Factory.ParameterBuilder.StructureParameter(s.Structure, s.Session, s.Document));
                int updated = 0, changed = 0;
                p.ValueUpdated += x => updated++;
                p.Changed += x => changed++;
                s.Rig.Run(() => p.UpdateValue(1));
                Assert.True(Rig.WaitFor(() => updated == 1));
                Assert.Equal(new[] { "7", "2.5", "abc" }, p.Value.Elements.Select(e => e.Text));

                var v = new TextValue(new[] { new TextValue("9"), new TextValue("0.25"), new TextValue("pump B") });
                Assert.True(Write(s.Rig, done => p.WriteValue(v, done)));
                Assert.Equal(1, changed);
                Assert.Equal(new[] { "9", "0.25", "pump B" }, s.Device.GetValues(PumpConfig));
                s.Rig.Run(() => p.UpdateValue(1));
                Assert.True(Rig.WaitFor(() => updated == 3));
                Assert.Equal(v, p.Value);
            }
        }

        [Fact]
        public void StructureWriteRefusedByTheDeviceFailsAndKeepsTheValue()
        {
            // Only the device marks the structure read only. The SID still allows writing, so the
            // refusal comes from the device's reply.
            using (var s = new Setup("r"))
            {
                StructureParameter p = s.Rig.Run(() => s.Document.StructureParameter(s.Structure));
                int changed = 0;
                p.Changed += x => changed++;
                var v = new TextValue(new[] { new TextValue("9"), new TextValue("1"), new TextValue("x") });
                Assert.False(Write(s.Rig, done => p.WriteValue(v, done)));
                Assert.Equal(0, changed);
                Assert.False(p.IsWriting);
                // The first field keeps its starting value of 7.
                Assert.Equal("7", s.Device.GetValue(PumpConfig));
            }
        }

        [Fact]
        public void AStructureValueItsFieldsCannotHoldEndsItsWriteAndTheWritesAfterItRun()
        {
            using (var s = new Setup())
            {
                StructureParameter p = s.Rig.Run(() => s.Document.StructureParameter(s.Structure));
                ILogicManagerParameter logic = s.Rig.Run(() => s.Document.LogicManagerParameter(s.LogicManager));
                var good = new TextValue(new[] { new TextValue("9"), new TextValue("1"), new TextValue("x") });
                // "abc" cannot be held by the uint16 first field.
                var bad = new TextValue(new[] { new TextValue("abc"), new TextValue("1"), new TextValue("x") });
                // With no other write pending, the bad value throws straight out of WriteValue.
                Assert.ThrowsAny<Exception>(() => s.Rig.Run(() => p.WriteValue(bad, null)));
                bool? queuedBeforeBad = null;
                // The test relies on this Run not throwing while the good write is pending, and
                // the good write must still report success.
                s.Rig.Run(() =>
                {
                    p.WriteValue(good, ok => queuedBeforeBad = ok);
                    p.WriteValue(bad, null);
                });
                Assert.True(Rig.WaitFor(() => queuedBeforeBad.HasValue) && queuedBeforeBad.Value);
                // Later writes, both on this structure and on another parameter, still complete,
                // so the failed value did not stall the writes behind it.
                Assert.True(Write(s.Rig, done => p.WriteValue(good, done)));
                Assert.True(Write(s.Rig, done => logic.WriteValue(new LogicManagerValue { DelayOn = 3 }, done)));
                Assert.Equal("3", s.Device.GetValue(Logic1));
            }
        }

        /// <summary>
        /// Takes the first column of each event, which holds its id.
        /// </summary>
        private static List<string> Ids(IEventStatusParameter p)
        {
            return p.Values.Select(e => e[0].Text).ToList();
        }

        [Fact]
        public void EventListIsReadAndASelectedCommandClearsOneEvent()
        {
            using (var s = new Setup())
            {
                // The parameter is built straight from the factory with only the session and no
                // document.
                IEventStatusParameter p = s.Rig.Run(() => s.Rig.Factory.ParameterBuilder.EventStatusParameter(s.Events, s.Session));
                var seen = new List<List<string>>();
                // Subscribing starts the first read, which raises StatusChanged once with all
                // three events.
                s.Rig.Run(() => p.StatusChanged += x => seen.Add(Ids(x)));
                Assert.True(Rig.WaitFor(() => seen.Count == 1));
                Assert.Equal(new[] { "11", "12", "13" }, seen[0]);
                // Index 1 is the device's second field, 502 for the third event, so the fixed
                // Source attribute takes no column in Values.
                Assert.Equal("502", p.Values[2][1].Text);

                var clearSelected = s.Events.Commands.Single(c => c.Name == "ClearSelected");
                // 12 is the id of the event to clear; the device log line below confirms that
                // exactly that one was removed.
                s.Rig.Run(() => p.Command(clearSelected, 12));
                Assert.True(Rig.WaitFor(() => seen.Count == 2));
                Assert.Equal(new[] { "11", "13" }, seen[1]);
                Assert.Contains(s.Device.LogLines, l => l.Contains("ClearSelected id=12: 1 removed, state=1"));
            }
        }

        [Fact]
        public void WithoutSelectorOnlyCommandsOnAllEventsAreSent()
        {
            using (var s = new Setup(selector: false))
            {
                IEventStatusParameter p = s.Rig.Run(() => s.Document.EventStatusParameter(s.Events));
                var seen = new List<int>();
                s.Rig.Run(() => p.StatusChanged += x => seen.Add(x.Values.Count));
                Assert.True(Rig.WaitFor(() => seen.Count == 1));
                var commands = s.Events.Commands;
                // ClearSelected needs a selector handle, so without one it is refused before
                // anything is sent.
                Assert.Throws<InvalidOperationException>(() => s.Rig.Run(() => p.Command(commands[1], 12)));
                // ClearAll is still sent, and the next status read finds the list empty.
                s.Rig.Run(() => p.Command(commands[0], 0));
                Assert.True(Rig.WaitFor(() => seen.Count == 2));
                Assert.Equal(new[] { 3, 0 }, seen);
            }
        }

        [Fact]
        public void EventListIsReadInChunksOnlyWithListenersAndNotRereadWhenUnchanged()
        {
            using (var s = new Setup(outBuffer: 16))  // two events per reply
            {
                IEventStatusParameter p = s.Rig.Run(() => s.Document.EventStatusParameter(s.Events));
                // This is called before any StatusChanged listener exists; the ReadArray count
                // below shows that it reads nothing.
                s.Rig.Run(() => p.UpdateValue());
                int seen = 0;
                s.Rig.Run(() => p.StatusChanged += x => seen++);
                Assert.True(Rig.WaitFor(() => seen == 1));
                s.Rig.Run(() => p.UpdateValue());
                // Waits for the second read of the state handle, caused by the UpdateValue just
                // above.
                Assert.True(Rig.WaitFor(() => s.Device.LogLines.Count(l => l.Contains("handle=0x00005002")) == 2));
                // Gives any further array reads time to appear in the log before the lines are
                // counted.
                System.Threading.Thread.Sleep(200);
                Assert.Equal(3, s.Device.LogLines.Count(l => l.StartsWith("ReadArray")));  // 2 + 1 events, then result 2
                Assert.Equal(new[] { "11", "12", "13" }, Ids(p));
                // No second StatusChanged is raised, since the state did not change.
                Assert.Equal(1, seen);
            }
        }
    }
}
