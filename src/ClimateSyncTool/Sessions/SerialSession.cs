/*
 * Wraps a serial port as a line-oriented command session. SendCommand writes trimmed text followed
 * by CR. Incoming data is raised first as raw chunks and then split into lines. The port's
 * DataReceived event drives OnDataReceived, which appends to a shared buffer and keeps any
 * unterminated tail for the next chunk. Open must be called before SendCommand, and Dispose closes
 * and releases the port.
 */
using System.IO.Ports;
using System.Text;

namespace ClimateSyncTool
{
    public sealed class SerialSession : IClimateSyncSession, IDisposable
    {
        private readonly SerialPort _port;

        /// <summary>
        /// Holds received text not yet ended by CR or LF. It is locked while lines are cut from it,
        /// so overlapping DataReceived calls do not interleave their text.
        /// </summary>
        private readonly StringBuilder _rxBuffer = new StringBuilder();
        public bool IsOpen => _port.IsOpen;

        public event Action<string>? LineReceived;
        public event Action<string>? RawReceived;
        public event Action<string>? Status;

        public SerialSession(string portName, int baudRate)
        {
            _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
            {
                Encoding = Encoding.ASCII,
                NewLine = "\r",        // assume firmware ends lines with CR
                ReadTimeout = 500,
                WriteTimeout = 500,
                DtrEnable = true,
                RtsEnable = true
            };

            // SerialPort raises DataReceived on a secondary thread, so LineReceived and
            // RawReceived fire off the caller's thread.
            _port.DataReceived += (_, __) => OnDataReceived();
        }

        public void Open()
        {
            _port.Open();
            Status?.Invoke($"Connected to {_port.PortName} @ {_port.BaudRate} 8N1");
        }

        public void Close()
        {
            if (_port.IsOpen) _port.Close();
            // Reported even when the port was already closed.
            Status?.Invoke("Disconnected.");
        }

        public void SendCommand(string cmd)
        {
            if (!_port.IsOpen) throw new InvalidOperationException("Port not open");
            cmd = (cmd ?? string.Empty).Trim();
            if (cmd.Length == 0) return;

            _port.Write(cmd + "\r");
            Status?.Invoke("> " + cmd);
        }

        private void OnDataReceived()
        {
            try
            {
                string data = _port.ReadExisting();
                if (data.Length == 0) return;

                // RAW stream to listeners
                RawReceived?.Invoke(data);

                // Line builder
                lock (_rxBuffer)
                {
                    // Example: buffer "T=21\r\nH=40\rP" raises "T=21" and "H=40". The CR-LF pair
                    // counts as one break, and "P" stays buffered.
                    _rxBuffer.Append(data);

                    string buf = _rxBuffer.ToString();
                    int start = 0;

                    for (int i = 0; i < buf.Length; i++)
                    {
                        if (buf[i] == '\r' || buf[i] == '\n')
                        {
                            int len = i - start;
                            if (len > 0)
                            {
                                string line = buf.Substring(start, len);
                                LineReceived?.Invoke(line);
                            }

                            // skip \r\n pairs
                            while (i + 1 < buf.Length && (buf[i + 1] == '\r' || buf[i + 1] == '\n'))
                                i++;

                            start = i + 1;
                        }
                    }

                    // The buffer is only rewritten when at least one terminator was found;
                    // otherwise the whole text waits for more data.
                    if (start > 0)
                    {
                        _rxBuffer.Clear();
                        _rxBuffer.Append(buf.Substring(start));
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches exceptions thrown by LineReceived or RawReceived handlers, since
                // they run inside this try.
                Status?.Invoke("RX error: " + ex.Message);
            }
        }

        public void Dispose()
        {
            try { Close(); } catch { }
            _port.Dispose();
        }
    }
}
