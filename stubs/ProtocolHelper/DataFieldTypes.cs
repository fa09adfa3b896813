// Stand-in for the maker's ProtocolHelper library: the data fields that src/ calls.
using System;

namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// One field of a frame. Pack and UnPack move index past the field.
    /// </summary>
    public interface IDataField
    {
        uint Length { get; }
        void Pack(byte[] target, ref uint index);
        void UnPack(byte[] data, ref uint index);
    }

    public class ByteDataField : IDataField
    {
        public ByteDataField()
        {
        }

        public ByteDataField(byte value)
        {
            Value = value;
        }

        public byte Value { get; set; }

        public uint Length
        {
            get { return 1; }
        }

        public void Pack(byte[] target, ref uint index)
        {
            target[index++] = Value;
        }

        public void UnPack(byte[] data, ref uint index)
        {
            Value = data[index++];
        }
    }

    public class ByteArrayDataField : IDataField
    {
        public ByteArrayDataField(byte[] value)
        {
            Value = value;
        }

        public byte[] Value { get; set; }

        public uint Length
        {
            get { return (uint)Value.Length; }
        }

        public void Pack(byte[] target, ref uint index)
        {
            Buffer.BlockCopy(Value, 0, target, (int)index, Value.Length);
            index += Length;
        }

        public void UnPack(byte[] data, ref uint index)
        {
            Buffer.BlockCopy(data, (int)index, Value, 0, Value.Length);
            index += Length;
        }
    }

    /// <summary>
    /// An unsigned integer of Length bytes, high byte first when bigEndian is set.
    /// </summary>
    public abstract class UnsignedDataField : IDataField
    {
        private readonly uint _length;
        private readonly bool _bigEndian;
        protected uint RawValue;

        protected UnsignedDataField(uint length, bool bigEndian)
        {
            _length = length;
            _bigEndian = bigEndian;
        }

        public uint Length
        {
            get { return _length; }
        }

        public void Pack(byte[] target, ref uint index)
        {
            for (int i = 0; i < _length; i++)
            {
                int shift = 8 * (_bigEndian ? (int)_length - 1 - i : i);
                target[index++] = (byte)(RawValue >> shift);
            }
        }

        public void UnPack(byte[] data, ref uint index)
        {
            RawValue = 0;
            for (int i = 0; i < _length; i++)
            {
                int shift = 8 * (_bigEndian ? (int)_length - 1 - i : i);
                RawValue |= (uint)data[index++] << shift;
            }
        }
    }

    public class UInt16DataField : UnsignedDataField
    {
        public UInt16DataField(bool bigEndian)
            : base(2, bigEndian)
        {
        }

        public ushort Value
        {
            get { return (ushort)RawValue; }
            set { RawValue = value; }
        }
    }

    public class UInt24DataField : UnsignedDataField
    {
        public UInt24DataField(bool bigEndian)
            : base(3, bigEndian)
        {
        }

        public uint Value
        {
            get { return RawValue; }
            set { RawValue = value; }
        }
    }
}
