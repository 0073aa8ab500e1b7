/*
 * Reads part of the device's symbol table and turns each entry into a ParameterDescriptor. The
 * request sends a 16-bit start index and a 16-bit count. The reply starts with the 16-bit index of
 * its first entry, which must equal the requested start. Then come entries until the stream is
 * used up, each being an ASCII name, a 32-bit handle, an access byte and a type byte, followed by
 * minimum and maximum values for writable entries. The data type is decided by the first
 * registered builder that recognises the type byte.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    public sealed class GetSymbolTable : Request
    {
        private const string RoundTripFormat = "r";

        private readonly List<ParameterDescriptor> _descriptors = new List<ParameterDescriptor>();
        private readonly ushort _beginIndex;
        private readonly ushort _readCount;
        private List<DescriptorBuilderDelegate> _descriptorBuilders = new List<DescriptorBuilderDelegate>();

        public GetSymbolTable(uint beginIndex, uint readCount, FinishedDelegate finished)
            : base(finished)
        {
            // Both values are cut to 16 bits, the width they are sent with.
            _beginIndex = (ushort)beginIndex;
            _readCount = (ushort)readCount;
            InitializeBuilders();
        }

        /// <summary>
        /// The order matters, because CreateDataTypeDescriptor takes the first builder that returns
        /// a non-null descriptor.
        /// </summary>
        private void InitializeBuilders()
        {
            _descriptorBuilders.Add(FloatDescriptor.BuildDescriptor);
            _descriptorBuilders.Add(IntegerDescriptor.BuildDescriptor);
            _descriptorBuilders.Add(BooleanDescriptor.BuildDescriptor);
            _descriptorBuilders.Add(FixedRealDescriptor.BuildDescriptor);
            _descriptorBuilders.Add(StringDescriptor.BuildDescriptor);
            _descriptorBuilders.Add(TimerDescriptor.BuildDescriptor);
            _descriptorBuilders.Add(WgTimeDescriptor.BuildDescriptor);
        }

        protected override byte Identifier { get { return GetSymbolTableId; } }

        public override bool IsLarge { get { return true; } }

        public uint BeginIndex { get { return _beginIndex; } }

        public List<ParameterDescriptor> ParameterDescriptors { get { return _descriptors; } }

        protected override void ReadReplyArguments(DataStream inStream)
        {
            ushort index = inStream.ReadUInt16();
            // A reply for a different start index throws, so entries are never added under the
            // wrong positions.
            if (index != _beginIndex)
            {
                throw new Exception("Index of first entry receieved does not match first index requested. " + "Requested: " + _beginIndex + " Received: " + index);
            }
            // Entries are read until no bytes remain, so the number of descriptors comes from the
            // reply length, not from _readCount.
            while (inStream.Length - inStream.Position > 0)
            {
                string name = inStream.ReadString(Encoding.ASCII);
                uint servlinkHandle = inStream.ReadUInt32();
                byte accessByte = inStream.ReadUInt8();
                byte dataTypeByte = inStream.ReadUInt8();
                AccessType access;
                switch (accessByte)
                {
                    // 0x01 maps to read-only, while 0x02 and 0x03 both map to read-write. Any
                    // other byte throws and names the entry.
                    case 0x01: access = AccessType.ReadOnly; break;
                    case 0x02:
                    case 0x03: access = AccessType.ReadWrite; break;
                    default: throw new Exception("Unsupported access type in symbol table: 0x" + accessByte.ToString("x") + " (" + name + ")");
                }
                IDataTypeDescriptor dataType = CreateDataTypeDescriptor(name, dataTypeByte);
                RangeLimitDescriptor minimum = null;
                RangeLimitDescriptor maximum = null;
                // Limit values follow only for writable entries; read-only entries go straight to
                // the next record.
                if (access == AccessType.ReadWrite)
                {
                    if (dataType is StringDescriptor)
                    {
                        // String entries are made read-only, but their two limit values are still
                        // read and thrown away to keep the stream aligned on the next entry.
                        access = AccessType.ReadOnly;
                        dataType.ReadValueFromStream(inStream); // min
                        dataType.ReadValueFromStream(inStream); // max
                    }
                    else if (dataType is INumericDescriptor)
                    {
                        // Numeric limits are read in the descriptor's own value encoding, minimum
                        // first. A writable type that is neither string nor numeric has nothing
                        // read for it.
                        minimum = new RangeLimitDescriptor(true, GetRangeLimitValue(inStream, (INumericDescriptor)dataType));
                        maximum = new RangeLimitDescriptor(true, GetRangeLimitValue(inStream, (INumericDescriptor)dataType));
                    }
                }
                // Only the Servlink handle is filled into the communication properties; the other
                // optional parts stay null.
                ParameterDescriptor pd = new ParameterDescriptor(name.ToString(),
                                                                 new CommunicationProperties(servlinkHandle, null, null),
                                                                 null,
                                                                 access,
                                                                 dataType,
                                                                 minimum,
                                                                 maximum,
                                                                 null);
                _descriptors.Add(pd);
            }
        }

        private TextValue GetRangeLimitValue(DataStream inStream, INumericDescriptor dataTypeDesc)
        {
            return dataTypeDesc.ReadValueFromStream(inStream);
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt16(_beginIndex);
            outStream.WriteUInt16(_readCount);
        }

        private IDataTypeDescriptor CreateDataTypeDescriptor(string name, byte typeId)
        {
            IDataTypeDescriptor dataType = null;
            foreach (var builder in _descriptorBuilders)
            {
                dataType = builder(typeId);
                if (dataType != null)
                {
                    return dataType;
                }
            }
            // No builder matched, so the unknown type byte is reported together with the entry
            // name.
            throw (new Exception("Unsupported type in symbol table: 0x" + typeId.ToString("x") + " (" + name + ")"));
        }
    }
}
