// Stand-in for the maker's ProtocolHelper library: the serial port members that src/ calls.
using System;
using System.IO.Ports;

namespace ProtocolHelper.Serial
{
    /// <summary>
    /// Asked after each read with all bytes so far; returns true once they hold a whole reply.
    /// It may shorten the buffer, and later bytes are appended to what it leaves.
    /// </summary>
    public delegate bool ReadCriteria(ref byte[] response);

    public class SerialPortParameters
    {
        public SerialPortParameters(string portName, int baudRate)
        {
            PortName = portName;
            BaudRate = baudRate;
        }

        public string PortName { get; private set; }
        public int BaudRate { get; private set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
    }

    public interface IPortManager : IDisposable
    {
        SerialPortParameters Parameters { get; }
        byte[] SendAndReceive(byte[] query, ReadCriteria criteria, int readTimeout);
    }

    /// <summary>
    /// Opens the port on first use and holds it open until Close or Dispose.
    /// </summary>
    public class SerialPortManager : IPortManager
    {
        private readonly SerialPortParameters _parameters;
        private SerialPort _port;

        public SerialPortManager(SerialPortParameters parameters)
        {
            _parameters = parameters;
        }

        public SerialPortParameters Parameters
        {
            get { return _parameters; }
        }

        public byte[] SendAndReceive(byte[] query, ReadCriteria criteria)
        {
            return SendAndReceive(query, criteria, _parameters.ReadTimeout);
        }

        /// <summary>
        /// Writes query, then reads until criteria accepts the bytes. Throws TimeoutException when
        /// nothing arrives within readTimeout ms.
        /// </summary>
        public byte[] SendAndReceive(byte[] query, ReadCriteria criteria, int readTimeout)
        {
            if (_port == null)
            {
                _port = new SerialPort(_parameters.PortName, _parameters.BaudRate)
                {
                    WriteTimeout = _parameters.WriteTimeout
                };
                _port.Open();
            }
            _port.ReadTimeout = readTimeout;
            _port.DiscardInBuffer();
            _port.Write(query, 0, query.Length);

            byte[] response = new byte[0];
            byte[] chunk = new byte[256];
            do
            {
                int count = _port.Read(chunk, 0, chunk.Length);
                int start = response.Length;
                Array.Resize(ref response, start + count);
                Buffer.BlockCopy(chunk, 0, response, start, count);
            } while (!criteria(ref response));
            return response;
        }

        public void Close()
        {
            if (_port != null)
            {
                _port.Close();
                _port = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
