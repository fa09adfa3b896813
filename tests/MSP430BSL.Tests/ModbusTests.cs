/*
 * Tests LiteModbusTransport's register read, register write and exception reply against a Node,
 * using frames whose register and value fields come high byte first and whose CRC comes low byte
 * first.
 */
using ProtocolHelper.Exceptions;
using ProtocolHelper.Serial;
using Xunit;

namespace MSP430BSL.Tests
{
    public class ModbusTests
    {
        private static LiteModbusTransport ModbusTransport(string portName)
        {
            // As UpgradeDialogViewModel.ModbusTransport makes it.
            return new LiteModbusTransport(new SerialPortManager(new SerialPortParameters(portName, 115200) { ReadTimeout = 1000, WriteTimeout = 1000 }));
        }

        [Fact]
        public void ReadSingleRegisterReturnsTheNodesValue()
        {
            using (var node = new Node())
            using (var transport = ModbusTransport(node.PortName))
            {
                short version = 0;
                // The reply carries byte count 02 and the value 03 13, so 0x0313 = 3 × 256 + 19 =
                // 787.
                byte[] request = node.Answer(() => version = transport.ReadSingleRegister(1, 0x0E00, 3, 200), 8,
                    BslTests.Bytes("01 03 02 03 13 F9 79"));

                Assert.Equal(BslTests.Bytes("01 03 0E 00 00 01 86 E2"), request);
                Assert.Equal(787, version);
            }
        }

        [Fact]
        public void WriteSingleRegisterIsTrueOnTheEcho()
        {
            using (var node = new Node())
            using (var transport = ModbusTransport(node.PortName))
            {
                bool written = false;
                // The node answers with the request repeated byte for byte, and that echo is what
                // makes the write report true.
                node.Answer(() => written = transport.WriteSingleRegister(1, 0x0e11, 0x0003), 8,
                    BslTests.Bytes("01 06 0E 11 00 03 9B 26"));

                Assert.True(written);
            }
        }

        [Fact]
        public void AnExceptionReplyThrows()
        {
            using (var node = new Node())
            using (var transport = ModbusTransport(node.PortName))
            {
                // Function byte 0x86 is 0x06 with the high bit set, which marks a Modbus exception
                // reply with code 02; it is only five bytes long, not the eight of an echo.
                Assert.Throws<InvalidDeviceResponseException>(() =>
                    node.Answer(() => transport.WriteSingleRegister(1, 0x0e11, 0x0003), 8, BslTests.Bytes("01 86 02 C3 A1")));
            }
        }
    }
}
