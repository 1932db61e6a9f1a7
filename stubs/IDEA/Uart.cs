// Replaces the framework's serial line (IDEA.Comm.Uart) for this project; the I/O is real,
// handed on to System.IO.Ports.
using System.IO.Ports;

namespace IDEA.Comm.Uart
{
    public class Uart : IDisposable
    {
        private readonly SerialPort _port;

        /// <summary>
        /// Opens the port; replies are read up to the terminator.
        /// </summary>
        public Uart(string portName, int baudrate, string terminator)
        {
            _port = new SerialPort(portName, baudrate) { NewLine = terminator };
            _port.Open();
        }

        public int ReadTimeout
        {
            get => _port.ReadTimeout;
            set => _port.ReadTimeout = value;
        }

        public bool IsOpen => _port.IsOpen;

        public void SendString(string payload) => _port.Write(payload);

        /// <summary>
        /// Writes the payload and returns the reply without its terminator.
        /// </summary>
        public string SendReceiveStringEx(string payload)
        {
            _port.Write(payload);
            return _port.ReadLine();
        }

        public void Close() => _port.Close();

        public void Dispose() => _port.Dispose();
    }
}
