using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace MSP430BSL.Tests
{
    /// <summary>
    /// The node's side of the cable: a socat pseudo-terminal pair whose end PortName the program
    /// opens, while the test reads and answers on the other.
    /// </summary>
    public sealed class Node : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly Process _socat;
        private readonly SerialPort _port;

        public Node()
        {
            _socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0}/a pty,raw,echo=0,link={0}/b", _dir));
            for (int i = 0; i < 100 && !(File.Exists(PortName) && File.Exists(_dir + "/b")); i++)
            {
                Thread.Sleep(50);
            }
            _port = new SerialPort(_dir + "/b") { ReadTimeout = 2000 };
            _port.Open();
        }

        public string PortName
        {
            get { return _dir + "/a"; }
        }

        /// <summary>
        /// Runs call while the node reads a request of requestLength bytes and then writes reply,
        /// if any. Returns the request; what call throws is thrown here.
        /// </summary>
        public byte[] Answer(Action call, int requestLength, byte[] reply)
        {
            Task task = Task.Run(call);
            byte[] request = new byte[requestLength];
            for (int read = 0; read < requestLength; )
            {
                read += _port.Read(request, read, requestLength - read);
            }
            if (reply != null)
            {
                _port.Write(reply, 0, reply.Length);
            }
            task.GetAwaiter().GetResult();
            return request;
        }

        public void Dispose()
        {
            _port.Close();
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }
}
