// Stand-in for the maker's Modbus library: Modbus RTU over an IPortManager, with only the
// members that src/ calls.
using System;
using System.Linq;
using Agent.Core.Misc;
using ProtocolHelper.Exceptions;
using ProtocolHelper.Serial;

namespace Modbus
{
    public abstract class ModbusTransportBase : IDisposable
    {
        private readonly IPortManager _portManager;

        protected ModbusTransportBase(IPortManager portManager)
        {
            _portManager = portManager;
        }

        protected abstract SerialPortParameters DefaultParameters(string portName);

        protected abstract int DefaultBaudRate { get; }

        /// <summary>
        /// Writes one register with function 0x06 in one try; true when the node echoes the query.
        /// </summary>
        public bool WriteSingleRegister(byte nodeAddress, ushort registerAddress, ushort value)
        {
            ModbusQuery query = new ModbusQuery(nodeAddress, 0x06, registerAddress, value);
            ModbusResponse response = new ModbusResponse(8);

            SendAndReceive(query, response, 1, _portManager.Parameters.ReadTimeout);

            return response.Frame.SequenceEqual(query.Pack());
        }

        /// <summary>
        /// Makes up to tries tries, each waiting at most timeOutmS for the reply, and rethrows the
        /// last failure.
        /// </summary>
        protected void SendAndReceive(ModbusQuery query, ModbusResponse response, int tries, int timeOutmS)
        {
            RetryHelper.RetryOnException<Exception>(() =>
            {
                byte[] frame = _portManager.SendAndReceive(query.Pack(), (ref byte[] received) =>
                    received.Length >= (received.Length > 1 && (received[1] & 0x80) != 0 ? 5 : response.Length),
                    timeOutmS);
                ushort crc = ModbusQuery.CalcCrc(frame, frame.Length - 2);
                if (frame[frame.Length - 2] != (byte)crc || frame[frame.Length - 1] != (byte)(crc >> 8))
                {
                    throw new InvalidDeviceResponseException("invalid Modbus CRC");
                }
                if ((frame[1] & 0x80) != 0)
                {
                    throw new InvalidDeviceResponseException("Modbus exception " + frame[2]);
                }
                response.Frame = frame;
            }, e => true, tries, 0);
        }

        public void Dispose()
        {
            _portManager.Dispose();
        }
    }

    /// <summary>
    /// A request of node, function, register and value (or count), high byte first, then the CRC.
    /// </summary>
    public class ModbusQuery
    {
        private readonly byte[] _frame;

        public ModbusQuery(byte nodeAddress, byte function, ushort registerAddress, ushort value)
        {
            _frame = new byte[] { nodeAddress, function, (byte)(registerAddress >> 8), (byte)registerAddress,
                (byte)(value >> 8), (byte)value, 0, 0 };
            ushort crc = CalcCrc(_frame, 6);
            _frame[6] = (byte)crc;
            _frame[7] = (byte)(crc >> 8);
        }

        public byte[] Pack()
        {
            return (byte[])_frame.Clone();
        }

        /// <summary>
        /// CRC-16/Modbus: polynomial 0xA001 reflected, start 0xFFFF; sent low byte first.
        /// </summary>
        public static ushort CalcCrc(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }

    public class ReadSingleRegisterQuery : ModbusQuery
    {
        public ReadSingleRegisterQuery(byte nodeAddress, ushort registerAddress)
            : base(nodeAddress, 0x03, registerAddress, 1)
        {
        }
    }

    /// <summary>
    /// A reply of Length bytes; Frame holds it once the transport has checked it.
    /// </summary>
    public class ModbusResponse
    {
        public ModbusResponse(int length)
        {
            Length = length;
        }

        public int Length { get; private set; }
        public byte[] Frame { get; set; }
    }

    public class ReadSingleRegisterResponse : ModbusResponse
    {
        public ReadSingleRegisterResponse()
            : base(7)
        {
        }

        public short ValueInt16
        {
            get { return (short)((Frame[3] << 8) | Frame[4]); }
        }
    }
}
