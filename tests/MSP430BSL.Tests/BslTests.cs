/*
 * Tests the bootloader message frames and BslTransport against a Node that acts as the device over
 * a pseudo-terminal pair; each canned reply decides whether SendAndReceive returns, throws a
 * device error or times out.
 */
using System;
using System.Linq;
using ProtocolHelper.Exceptions;
using Xunit;

namespace MSP430BSL.Tests
{
    public class BslTests
    {
        internal static byte[] Bytes(string hex)
        {
            return hex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        [Fact]
        public void MessagesPackToTheBootloaderFrames()
        {
            // The two bytes after 0x80 are the length, low byte first: 0x24 = 36 counts 0x11,
            // three zeros and 32 FF bytes, but not the last two checksum bytes.
            Assert.Equal("80 24 00 11 00 00 00" + string.Concat(Enumerable.Repeat(" FF", 32)) + " 92 98",
                new PasswordMessage().ToString());
            Assert.Equal("80 01 00 15 64 A3", new EraseAppMessage().ToString());
            Assert.Equal("80 01 00 1C 4D 32", new ResetMessage().ToString());
            // Address 0x4400 goes out as 00 44 00, low byte first, so the length is 1 + 3 + 2 = 6.
            Assert.Equal("80 06 00 10 00 44 00 01 02 8A A3", new WriteBlockMessage(0x4400, new byte[] { 1, 2 }).ToString());
        }

        [Fact]
        public void SendAndReceiveSendsTheFrameAndTakesAnAckLedReply()
        {
            using (var node = new Node())
            using (var transport = new BslTransport(node.PortName))
            {
                byte[] request = node.Answer(() => transport.SendAndReceive(new EraseAppMessage()), 6,
                    Bytes("00 80 02 00 3B 00 60 C4"));

                Assert.Equal(Bytes("80 01 00 15 64 A3"), request);
            }
        }

        /// <summary>
        /// The first two replies change the status byte after 3B from 00 to 05 and 09; the third
        /// keeps 00 and changes only the last checksum byte, from C4 to C5.
        /// </summary>
        [Theory]
        [InlineData("00 80 02 00 3B 05 C5 94", "BSL PASSWORD ERROR")]
        [InlineData("00 80 02 00 3B 09 49 55", "UNKNOWN ERROR CODE RETURNED")]
        [InlineData("00 80 02 00 3B 00 60 C5", "invalid response")]
        public void SendAndReceiveThrowsOnAFailedReply(string reply, string error)
        {
            using (var node = new Node())
            using (var transport = new BslTransport(node.PortName))
            {
                var e = Assert.Throws<InvalidDeviceResponseException>(() =>
                    node.Answer(() => transport.SendAndReceive(new ResetMessage()), 6, Bytes(reply)));

                Assert.Equal(error, e.Message);
            }
        }

        [Fact]
        public void SendAndReceiveTimesOutWithoutReply()
        {
            using (var node = new Node())
            using (var transport = new BslTransport(node.PortName))
            {
                // With no reply the read runs out of time, and Answer rethrows the
                // TimeoutException from the call.
                Assert.Throws<TimeoutException>(() =>
                    node.Answer(() => transport.SendAndReceive(new ResetMessage()), 6, null));
            }
        }
    }
}
