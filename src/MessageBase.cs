using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Agent.Core.Logging;
using ProtocolHelper.DataFieldTypes;

namespace MSP430BSL
{
    /// <summary>
    /// Frame layout is start byte 0x80, 16-bit length, payload fields, then 16-bit CRC. Subclasses
    /// insert payload at index 2 so the CRC stays the last field.
    /// </summary>
    public class MessageBase
    {
        public const int PayloadIndex = 2;
        const int PayloadIndexBytes = 3;
        /// <summary>
        /// Counts the start byte, two length bytes and two CRC bytes.
        /// </summary>
        public const int MessageOverheadBytes = 5;
        /// <summary>
        /// The overhead plus the indicator and message code of the shortest reply.
        /// </summary>
        public const int MinResponseLengthBytes = 7;

        readonly ByteDataField _startByte = new ByteDataField(0x80);
        readonly UInt16DataField _length = new UInt16DataField(false);
        readonly UInt16DataField _crc = new UInt16DataField(false);
        bool _isValid;

        protected readonly List<IDataField> FieldList;

        public MessageBase()
        {
            FieldList = new List<IDataField>() { _startByte, _length, _crc };
        }

        public uint Length
        {
            get
            {
                // Sum of all field lengths. For a message with a one-byte command this is 6.
                return FieldList.Aggregate(0u, (current, field) => current + field.Length);
            }
        }

        public byte[] Pack()
        {
            byte[] target = new byte[Length];
            uint currentIndex = 0;

            // The length field counts only the payload. For example, a 6-byte frame stores 1.
            _length.Value = (ushort)(target.Length - MessageOverheadBytes);

            foreach (IDataField field in FieldList)
            {
                field.Pack(target, ref currentIndex);
            }

            //calc crc skipping the 3 header bytes and the 2 for the crc
            _crc.Value = ProtocolHelper.CRC.CrcCcitt16.CalcCRC16(target, PayloadIndexBytes, (target.Length - MessageOverheadBytes));
            
            // Steps back over the CRC and repacks only the last field, so the CRC must stay last
            // in FieldList.
            currentIndex -= _crc.Length;
            FieldList.Last().Pack(target, ref currentIndex);

            return target;
        }

        public void UnPack(byte[] data)
        {
            uint currentIndex = 0;
            try
            {
                // Data shorter than the frame returns without unpacking, and IsValid keeps its
                // earlier value.
                if (data.Length < Length)
                    return;

                foreach (IDataField field in FieldList)
                {
                    field.UnPack(data, ref currentIndex);
                }

                //The -5 removes the length and crc bytes and the start byte. We still care about the IO (S) 
                //The crc bytes make for a valid crc result, very weird, but true. I am ashamed.
                byte[] crcPackage = new byte[currentIndex - MessageOverheadBytes];
                //this copy removes the start byte from the package being considered for crc (but adds other ...things).
                Buffer.BlockCopy(data, PayloadIndexBytes, crcPackage, 0, crcPackage.Length);

                ushort crc = ProtocolHelper.CRC.CrcCcitt16.CalcCRC16(crcPackage);
                _isValid = crc == _crc.Value;
            }
            catch (Exception e)
            {
                AppLogger.WriteAndLogException(e);
                throw;
            }
        }

        /// <summary>
        /// Pack rewrites the length and CRC fields, so printing a message also refreshes them.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var b in Pack())
            {
                sb.Append(String.Format("{0:X2} ", b));
            }
            return sb.ToString().Trim(' ');
        }

        public bool IsValid()
        {
            return _isValid;
        }
    }
}
