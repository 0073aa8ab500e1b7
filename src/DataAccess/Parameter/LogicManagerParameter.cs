using System;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// A logic manager equation of the device: [Sign1 Command1] Operator1 [Sign2 Command2] Operator2 [Sign3 Command3],
    /// its result delayed by DelayOn when it becomes true and by DelayOff when it becomes false.
    /// On the wire a structure of nine fields, in this order: DelayOn u16, DelayOff u16, Sign1 u8, Sign2 u8, Sign3 u8,
    /// Operators u8 (operator 1 in the low nibble, operator 2 in the high nibble), Command1 u16, Command2 u16, Command3 u16.
    /// </summary>
    public class LogicManagerValue
    {
        public ushort DelayOn { get; set; }
        public ushort DelayOff { get; set; }
        public byte Sign1 { get; set; }
        public byte Sign2 { get; set; }
        public byte Sign3 { get; set; }
        public byte Operators { get; set; }
        public ushort Command1 { get; set; }
        public ushort Command2 { get; set; }
        public ushort Command3 { get; set; }

        public LogicManagerValue()
        {
        }

        /// <summary>From a value read with BuildStructureDescriptor (a TextValue with nine Elements).</summary>
        public LogicManagerValue(TextValue value, LogicManagerDescriptor descriptor)
        {
            var e = value.Elements;
            DelayOn = (ushort) e[0].AsInt();
            DelayOff = (ushort) e[1].AsInt();
            Sign1 = (byte) e[2].AsInt();
            Sign2 = (byte) e[3].AsInt();
            Sign3 = (byte) e[4].AsInt();
            Operators = (byte) e[5].AsInt();
            Command1 = (ushort) e[6].AsInt();
            Command2 = (ushort) e[7].AsInt();
            Command3 = (ushort) e[8].AsInt();
        }

        /// <summary>From the bytes written by WriteToStream.</summary>
        public LogicManagerValue(DataStream stream, LogicManagerDescriptor descriptor)
        {
            DelayOn = stream.ReadUInt16();
            DelayOff = stream.ReadUInt16();
            Sign1 = stream.ReadUInt8();
            Sign2 = stream.ReadUInt8();
            Sign3 = stream.ReadUInt8();
            Operators = stream.ReadUInt8();
            Command1 = stream.ReadUInt16();
            Command2 = stream.ReadUInt16();
            Command3 = stream.ReadUInt16();
        }

        public int Operator1
        {
            get { return Operators & 0x0F; }
        }

        public int Operator2
        {
            get { return Operators >> 4; }
        }

        /// <summary>What the protocol's cache asks before it writes a value: there is one.</summary>
        public static bool IsValid(LogicManagerValue value, LogicManagerDescriptor descriptor)
        {
            return value != null;
        }

        public void WriteToStream(DataStream stream)
        {
            stream.WriteUInt16(DelayOn);
            stream.WriteUInt16(DelayOff);
            stream.WriteUInt8(Sign1);
            stream.WriteUInt8(Sign2);
            stream.WriteUInt8(Sign3);
            stream.WriteUInt8(Operators);
            stream.WriteUInt16(Command1);
            stream.WriteUInt16(Command2);
            stream.WriteUInt16(Command3);
        }

        /// <summary>The structure of the nine fields, to read a value with.</summary>
        public static StructureDescriptor BuildStructureDescriptor()
        {
            var u16 = new IntegerDescriptor(16, false);
            var u8 = new IntegerDescriptor(8, false);
            return new StructureDescriptor(new IDataTypeDescriptor[] { u16, u16, u8, u8, u8, u8, u16, u16, u16 });
        }

        public override string ToString()
        {
            return String.Format("[{0} {1}] {2} [{3} {4}] {5} [{6} {7}] on {8} off {9}", Sign1, Command1, Operator1,
                                 Sign2, Command2, Operator2, Sign3, Command3, DelayOn, DelayOff);
        }
    }

    public interface ILogicManagerParameter : IParameter
    {
        LogicManagerDescriptor Descriptor { get; }

        /// <summary>The last value read or written, or null.</summary>
        LogicManagerValue Value { get; }

        bool IsWriting { get; }

        /// <summary>Schedules the write on the document's write scheduler.</summary>
        void WriteValue(LogicManagerValue value, WriteFinishedDelegate writeFinished,
                        int priority = ParameterBase.DefaultWritePriority, object writeLock = null);
    }

    public interface ILogicManagerParameterValueCache : IScheduledWriteValueCache<LogicManagerValue>
    {
        bool IsReadRestricted { get; }
        bool IsWriteRestricted { get; }
        bool WriteAllowed { get; }
        bool HasChanges { get; }

        void BeUnvalued();
        void AbortReadRequest();
        void AbortWriteRequest();
        void ClearChanges();
    }

    public class LogicManagerParameter : ScheduledWriteParameter<LogicManagerValue>, ILogicManagerParameter
    {
        private readonly ILogicManagerParameterValueCache _cache;
        private readonly LogicManagerDescriptor _descriptor;

        public LogicManagerParameter(ILogicManagerParameterValueCache cache, LogicManagerDescriptor descriptor,
                                     ParameterWriteScheduler writeScheduler)
            : base(descriptor.Name, cache, writeScheduler)
        {
            _cache = cache;
            _descriptor = descriptor;
        }

        public LogicManagerDescriptor Descriptor
        {
            get { return _descriptor; }
        }

        public override bool IsReadRestricted
        {
            get { return _cache.IsReadRestricted; }
        }

        public override bool IsWriteRestricted
        {
            get { return _cache.IsWriteRestricted; }
        }

        protected override bool WriteAllowed
        {
            get { return _cache.WriteAllowed; }
        }
    }
}
