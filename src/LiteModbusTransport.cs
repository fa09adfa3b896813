/*
 * Modbus transport over an injected port manager with a 115200 default baud rate. It adds a
 * single-register read that the updater uses to fetch the node's version before and after an
 * upload.
 */
using Modbus;
using ProtocolHelper.Serial;

namespace MSP430BSL
{
    internal class LiteModbusTransport : ModbusTransportBase
    {

        public LiteModbusTransport(IPortManager portManager)
            : base(portManager)
        {
        }

        protected override SerialPortParameters DefaultParameters(string portName)
        {
            return new SerialPortParameters(portName, DefaultBaudRate);
        }

        protected override int DefaultBaudRate
        {
            get { return 115200; }
        }
        public short ReadSingleRegister(byte nodeAddress,
           ushort registerAddress, int tries, int timeOutmS)
        {
            ReadSingleRegisterQuery query =
                new ReadSingleRegisterQuery(nodeAddress, registerAddress);
            ReadSingleRegisterResponse response =
                new ReadSingleRegisterResponse();

            // The try count and timeout are passed straight through. The value is read after the
            // exchange returns, and callers cast it to ushort.
            SendAndReceive(query, response, tries, timeOutmS);

            return response.ValueInt16;
        }
    }

}
