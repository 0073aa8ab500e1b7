/*
 * Tests the parameter layer against a device configured from Json, over a session that loads the
 * Sid description. Each test checks both what the library reports and what the device logged or
 * holds. Each test builds its own Fixture, which starts the rig, connects and builds the parameter
 * document. Parameters are looked up by name through the session's descriptors, and every call
 * into them goes through Rig.Run. Writes finish through a WriteFinishedDelegate that Fixture.Write
 * turns into a nullable result, and log counts show which requests were sent or skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Obtanix.Servlink.Tests
{
    /// <summary>Read, poll and write parameters, arrays included.</summary>
    public class ParameterTests
    {
        /// <summary>
        /// The library's description of the device, whose ranges are checked before sending:
        /// Speed.Setpoint up to 5000, Mode from 0 to 3, and Name at most 16 characters. Gain and
        /// Prep's parameters are in group 2, and NonVolatile names Prep as the prepare and save
        /// function for ProgramMode settings.
        /// </summary>
        private const string Sid = @"<Sid name='DEMOAPP-1' extension='.sid'>
  <Parameter name='Speed.Setpoint' handle='0x1001' type='float' access='rw' min='0' max='5000'/>
  <Parameter name='Mode' handle='0x1003' type='uint8' access='rw' min='0' max='3'/>
  <Parameter name='Name' handle='0x1006' type='string' maxLength='16' access='rw'/>
  <Parameter name='Gain' handle='0x1010' type='int16' access='rw' group='2'/>
  <Parameter name='Prep.Invoke' handle='0x2001' type='uint32' access='rw' group='2'/>
  <Parameter name='Prep.Group' handle='0x2002' type='uint32' access='rw' group='2'/>
  <Parameter name='Table' handle='0x3000' type='int32' access='rw' size='100'/>
  <Parameter name='Gains' type='int16' access='rw' min='0' max='100'><Element handle='0x1101'/><Element handle='0x1102'/><Element handle='0x1103'/></Parameter>
  <Function name='Prep' invoke='Prep.Invoke'><Argument name='Prep.Group'/></Function>
  <NonVolatile protocol='ProgramMode' saveFunction='Prep' prepareFunction='Prep'/>
</Sid>";

        /// <summary>
        /// The device's own configuration. Its limits differ from the Sid's in places:
        /// Speed.Setpoint stops at 4000 and Table's elements at 9999, so some writes pass the
        /// library's checks and are then refused by the device. Prep is a prepare action on group
        /// 2, started through 0x2001 with the value 1.
        /// </summary>
        private static readonly string Json = @"{ 'applicationId':'DEMOAPP-1',
  'tcp':{'inBuffer':64,'outBuffer':64},'groups':[2],
  'symbols':[
    {'name':'Speed.Setpoint','handle':'0x1001','type':'float','access':'rw','value':1500,'min':0,'max':4000},
    {'name':'Mode','handle':'0x1003','type':'uint8','access':'rw','value':1,'min':0,'max':3},
    {'name':'Name','handle':'0x1006','type':'string','access':'rw','value':'Pump A','maxLength':16},
    {'name':'Gain','handle':'0x1010','type':'int16','access':'rw','value':5},
    {'name':'Prep.Invoke','handle':'0x2001','type':'uint32','access':'rw'},
    {'name':'Prep.Group','handle':'0x2002','type':'uint32','access':'rw'},
    {'name':'Gains[0]','handle':'0x1101','type':'int16','access':'rw','value':10},
    {'name':'Gains[1]','handle':'0x1102','type':'int16','access':'rw','value':11},
    {'name':'Gains[2]','handle':'0x1103','type':'int16','access':'rw','value':12}],
  'arrays':[{'name':'Table','handle':'0x3000','type':'int32','access':'rw','max':9999,'values':[" +
            string.Join(",", Enumerable.Range(0, 100)) + @"]}],
  'functions':[{'name':'Prep','action':'prepare','invokeHandle':'0x2001','groupHandle':'0x2002','invokeValue':1,'busyMs':50}]}";

        private sealed class Fixture : IDisposable
        {
            public readonly Rig Rig;
            public readonly ISession Session;
            public readonly IParameterDocument Document;

            public Fixture(Action<ServlinkDevice.DeviceConfig> configure = null)
            {
                // The Json is written with single quotes and rewritten to double quotes before the
                // device reads it.
                Rig = new Rig(configure, Json.Replace('\'', '"'));
                Session = Rig.ConnectWithSid(Sid);
                // The document is built on the rig's loop, after the session has loaded the Sid.
                Document = Rig.Run(() => new ParameterDocumentBuilder(Rig.Factory).Build(Session));
            }

            public IBasicParameter Parameter(string name)
            {
                // Names are resolved through the session's Sid document, which yields the
                // descriptor that Document turns into a parameter.
                return Rig.Run(() => Document.Parameter((ParameterDescriptor)Session.SidDocument.ParameterDescriptors[new ParameterName(name)]));
            }

            public IArrayParameter Array(string name)
            {
                return Rig.Run(() => Document.ArrayParameter((ParameterDescriptor)Session.SidDocument.ArrayDescriptors[new ParameterName(name)]));
            }

            /// <summary>writeFinished's answer; null when it was not called.</summary>
            public bool? Write(Action<WriteFinishedDelegate> write)
            {
                // Returns after the callback or after 5 seconds. A null result fails Assert.True
                // or Assert.False, so a missing callback is caught.
                bool? result = null;
                Rig.Run(() => write(ok => result = ok));
                Rig.WaitFor(() => result.HasValue, 5000);
                return result;
            }

            public int Count(string request)
            {
                // The trailing space makes Count("WriteValue") count only that request, not one
                // whose name merely starts with it.
                return Rig.Device.LogLines.Count(l => l.StartsWith(request + " "));
            }

            public void Dispose()
            {
                Rig.Dispose();
            }
        }

        [Theory]
        [InlineData(false, "ReadMultipleValues")]
        [InlineData(true, "ReadValue")]
        public void ParametersAreReadAndPolled(bool readMultipleUnsupported, string pollRequest)
        {
            // OutBuffer 24 shrinks the device's reply buffer from the Json's 64. With
            // ReadMultipleUnsupported, polling falls back to ReadValue requests, as the second row
            // expects.
            using (var f = new Fixture(c => { c.ReadMultipleUnsupported = readMultipleUnsupported; c.Tcp.OutBuffer = 24; }))
            {
                var parameters = new[] { f.Parameter("Speed.Setpoint"), f.Parameter("Mode"), f.Parameter("Name") };
                int updates = 0;
                // The listener is added before the first read, so that read counts toward updates.
                f.Rig.Run(() => parameters[0].ValueUpdated += p => updates++);
                f.Rig.Run(() => parameters[0].UpdateValue(0));
                Assert.True(Rig.WaitFor(() => parameters[0].IsValued));
                Assert.Equal("1500", parameters[0].TextValue.Text);
                // N1 with the invariant culture formats 1500 as 1,500.0.
                Assert.Equal("1,500.0", parameters[0].ValueAsString("N1", CultureInfo.InvariantCulture));

                // a handle the device does not know: its element of the multi read has a failed status
                IBasicParameter unknown = f.Rig.Run(() => f.Document.Parameter(new ParameterDescriptor("Unknown",
                    new CommunicationProperties(0x9999, null, null), null, AccessType.ReadOnly, new IntegerDescriptor(32, true), null, null, null)));
                IParameterPollingGroup group = f.Rig.Factory.CreatePollingGroup();
                // Each parameter joins the group with the test as its owner. The unknown one must
                // stay unvalued while the others are read.
                f.Rig.Run(() => Array.ForEach(parameters.Concat(new[] { unknown }).ToArray(), p => p.AddToPollingGroup(group, this)));
                Assert.True(Rig.WaitFor(() => parameters.All(p => p.IsValued)));
                Assert.Equal(new[] { "1500", "1", "Pump A" }, parameters.Select(p => p.ValueAsString("g", null)));

                // a value written by the library, then one changed on the device: a later poll reads both
                Assert.True(f.Write(done => parameters[1].WriteValue(new TextValue("2"), done)));
                // This value changes on the device alone, so only a later poll can bring "Pump B"
                // to the library.
                f.Rig.Device.SetValue(0x1006, "Pump B");
                Assert.True(Rig.WaitFor(() => parameters[2].TextValue.Text == "Pump B"));
                Assert.Equal("2", parameters[1].TextValue.Text);
                Assert.False(unknown.IsValued);
                // Requires at least four poll requests, and at least two updates of
                // Speed.Setpoint: one from the first UpdateValue and at least one from polling.
                Assert.True(f.Count(pollRequest) >= 4);
                Assert.True(updates >= 2);
                if (!readMultipleUnsupported)
                {
                    // the reply buffer holds two values per request
                    Assert.All(f.Rig.Device.LogLines.Where(l => l.StartsWith("ReadMultiple")), l => Assert.Contains("handles=2", l));
                }
                // The group is disposed on the loop before the fixture disposes the rig.
                f.Rig.Run(() => group.Dispose());
            }
        }

        [Fact]
        public void WrittenValueIsReadBack()
        {
            using (var f = new Fixture())
            {
                IBasicParameter setpoint = f.Parameter("Speed.Setpoint");
                // 2500.5 is inside both the Sid's range and the device's, and it reads back
                // unchanged.
                Assert.True(f.Write(done => setpoint.WriteValue(new TextValue("2500.5"), done)));
                Assert.Equal("2500.5", f.Rig.Device.GetValue(0x1001));
                Assert.Equal("2500.5", setpoint.TextValue.Text);
                // allowed by the SID's range, refused by the device's
                Assert.False(f.Write(done => setpoint.WriteValue(new TextValue("4500"), done)));
                // A refused write leaves the library's value as it was.
                Assert.Equal("2500.5", setpoint.TextValue.Text);
            }
        }

        /// <summary>
        /// Each value fails a Sid check: 5000.5 is above 5000, "x" is not a number, and the name
        /// has 17 characters against maxLength 16. Count then shows no WriteValue reached the
        /// device.
        /// </summary>
        [Theory]
        [InlineData("Speed.Setpoint", "5000.5")]
        [InlineData("Mode", "x")]
        [InlineData("Name", "a name of 17 char")]
        public void InvalidValueIsRefusedWithoutSending(string name, string value)
        {
            using (var f = new Fixture())
            {
                IBasicParameter parameter = f.Parameter(name);
                Assert.False(f.Write(done => parameter.WriteValue(new TextValue(value), done)));
                Assert.Equal(0, f.Count("WriteValue"));
            }
        }

        /// <summary>The function's own parameters are settings of group 2 too: they are written without a prepare.</summary>
        [Theory]
        [InlineData(2u, true)]
        [InlineData(3u, false)]
        public void ProgramModeSettingIsWrittenThenItsGroupPrepared(uint groupTheDeviceAccepts, bool prepared)
        {
            // The device accepts only the row's group. With 3, the write reports false, yet Gain
            // already holds 7 and no group is recorded as prepared.
            using (var f = new Fixture(c => c.Groups = new List<uint> { groupTheDeviceAccepts }))
            {
                IBasicParameter gain = f.Parameter("Gain");
                Assert.Equal(prepared, f.Write(done => gain.WriteValue(new TextValue("7"), done)));
                Assert.Equal("7", f.Rig.Device.GetValue(0x1010));
                Assert.Equal(prepared ? new uint[] { 2 } : new uint[0], f.Rig.Device.PreparedGroups);
                // There are three WriteValue requests: Gain itself plus the function's Prep.Group
                // and Prep.Invoke.
                Assert.Equal(3, f.Count("WriteValue"));
            }
        }

        [Fact]
        public void ArrayIsReadAndWrittenInChunks()
        {
            using (var f = new Fixture())
            {
                // Table's 100 int32 values come back in more than one ReadArray request.
                IArrayParameter table = f.Array("Table");
                f.Rig.Run(() => table.UpdateValue(0));
                Assert.True(Rig.WaitFor(() => table.IsValued));
                Assert.Equal(Enumerable.Range(0, 100).Select(i => i.ToString()), table.TextValue.Elements.Select(e => e.Text));
                Assert.True(f.Count("ReadArray") > 1);

                var values = Enumerable.Range(0, 100).Select(i => new TextValue((1000 + i).ToString())).ToArray();
                // Writing all 100 elements also takes more than one WriteArray request.
                Assert.True(f.Write(done => table.WriteValues(0, values, done)));
                Assert.Equal(values.Select(v => v.Text), f.Rig.Device.GetValues(0x3000));
                Assert.Equal("1099", table.GetElementValue(99).Text);
                Assert.True(f.Count("WriteArray") > 1);

                // the device refuses the chunk holding element 50: the chunks before it stay written, the array is read again
                values = Enumerable.Range(0, 100).Select(i => new TextValue(i == 50 ? "10000" : (2000 + i).ToString())).ToArray();
                // Element 50 holds 10000, which is above the device's max of 9999.
                Assert.False(f.Write(done => table.WriteValues(0, values, done)));
                string[] device = f.Rig.Device.GetValues(0x3000);
                // device[0] holds the new 2000 while device[99] keeps 1099 from the previous
                // write, so the chunks after the refused one are not sent either.
                Assert.Equal("2000", device[0]);
                Assert.Equal("1099", device[99]);
                // The library's copy is read again until it equals the device's mixed values.
                Assert.True(Rig.WaitFor(() => table.IsValued && table.TextValue.Elements.Select(e => e.Text).SequenceEqual(device)));

                IParameterPollingGroup group = f.Rig.Factory.CreatePollingGroup();
                f.Rig.Run(() => table.AddToPollingGroup(group, this));
                // The whole array is changed on the device, so only polling can bring the 7s to
                // the library.
                f.Rig.Device.SetValue(0x3000, Enumerable.Repeat("7", 100).ToArray());
                Assert.True(Rig.WaitFor(() => table.IsValued && table.TextValue.Elements.All(e => e.Text == "7")));
                f.Rig.Run(() => group.Dispose());
            }
        }

        [Fact]
        public void MultiParameterArrayIsReadAndWrittenThroughItsElements()
        {
            using (var f = new Fixture())
            {
                // Gains has no handle of its own; its elements map in order to handles 0x1101,
                // 0x1102 and 0x1103.
                IArrayParameter gains = f.Array("Gains");
                f.Rig.Run(() => gains.UpdateValue(0));
                Assert.True(Rig.WaitFor(() => gains.IsValued));
                Assert.Equal("{10, 11, 12}", gains.TextValue.ToString());

                // Start index 1 with two values writes elements 1 and 2, which are handles 0x1102
                // and 0x1103.
                Assert.True(f.Write(done => gains.WriteValues(1, new[] { new TextValue("21"), new TextValue("22") }, done)));
                Assert.Equal("21", f.Rig.Device.GetValue(0x1102));
                Assert.Equal("22", f.Rig.Device.GetValue(0x1103));
                Assert.Equal("{10, 21, 22}", gains.TextValue.ToString());

                // an element refused by its write constraint fails the array's write; the others are written
                Assert.False(f.Write(done => gains.WriteValues(0, new[] { new TextValue("30"), new TextValue("101") }, done)));
                // 101 is above the Sid's max of 100, so element 1 keeps 21 while element 0 takes
                // 30.
                Assert.Equal("30", f.Rig.Device.GetValue(0x1101));
                Assert.Equal("21", f.Rig.Device.GetValue(0x1102));
                // A value of 100 is accepted, so the Sid's max is inclusive.
                Assert.True(f.Write(done => gains.WriteValues(2, new[] { new TextValue("100") }, done)));
            }
        }
    }
}
