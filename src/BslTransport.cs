/*
 * Sends bootloader frames over a serial port it owns. SendAndReceive packs a request and lets the
 * port manager read until FinishedReadCriteria reports a complete frame. It then unpacks the reply
 * as a GenericResponse and throws InvalidDeviceResponseException on a bad CRC or a nonzero status
 * code.
 */
using System;
using Agent.Common.TypeExtensions;
using ProtocolHelper.Exceptions;
using ProtocolHelper.Serial;

namespace MSP430BSL
{
    public class BslTransport : IDisposable
    {
        public string[] ErrorStrings = { "SUCCESS", "MEMORY WRITE CHECK FAILED", "FLASH FAIL", "VOLTAGE CHANGE DURING PROGRAM", "BSL LOCKED", "BSL PASSWORD ERROR", "BYTE WRITE FORBIDDEN", "UNKNOWN COMMAND", "LENGTH TOO BIG FOR BUFFER" };

        private readonly SerialPortManager _portManager;

        public BslTransport(string portName)
        {
            _portManager = new SerialPortManager(new SerialPortParameters(portName, 19200) { ReadTimeout = 1000, WriteTimeout = 50});
        }

        public void SendAndReceive(MessageBase message)
        {
            GenericResponse response = new GenericResponse();
            response.UnPack(_portManager.SendAndReceive(message.Pack(), FinishedReadCriteria));
            if (!response.IsValid())
            {
                throw new InvalidDeviceResponseException("invalid response");
            }
            if (response.MessageCode != 0)
            {
                // Status codes index ErrorStrings: code 5 gives "BSL PASSWORD ERROR", and any code
                // above 8 gives the unknown-code text.
                throw new InvalidDeviceResponseException(response.MessageCode > ErrorStrings.Length - 1
                    ? "UNKNOWN ERROR CODE RETURNED"
                    : ErrorStrings[response.MessageCode]);
            }
        }


        public bool FinishedReadCriteria(ref byte[] response)
        {
            if (response == null)
            {
                return false;
            }

            if (response.Length < MessageBase.MinResponseLengthBytes)
            {
                return false;
            }

            // Only one leading byte is dropped per call. Because response is passed by ref, the
            // caller's buffer shrinks until it starts with 0x80.
            if (response[0] != 0x80)
            {
                response = response.RemoveAt(0);
            }

            // The length is little-endian, plus 5 for header and CRC. For 80 02 00 xx xx yy yy
            // this gives 2 + 0 + 5 = 7 bytes, which is the size of a GenericResponse.
            int length = response[1] + (response[2] << 8) + MessageBase.MessageOverheadBytes;

            return response.Length >= length;
        }

        public void Dispose()
        {
            _portManager.Close();
            _portManager.Dispose();
        }
    }
}
