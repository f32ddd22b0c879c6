/*
 * Runs the same line-oriented command session over a TCP connection. Open connects, takes the
 * network stream and starts ReadLoopAsync as a background task, and SendCommand writes trimmed
 * ASCII text followed by CR. The read loop raises each received chunk raw, then cuts it into lines
 * on CR or LF, keeping an unterminated tail in a shared buffer. _isOpen is shared by Open, Close
 * and the loop's finally, so a lost connection and a Close are each reported as Disconnected only
 * once.
 */
using System.Net.Sockets;
using System.Text;

namespace ClimateSyncTool
{
    public sealed class TcpSession : IClimateSyncSession, IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly TcpClient _client;
        private NetworkStream? _stream;

        private CancellationTokenSource? _readCts;
        private Task? _readTask;

        private readonly StringBuilder _rxBuffer = new StringBuilder();

        private bool _isOpen;

        /// <summary>
        /// Both the flag and the socket must agree. Connected reflects the last operation, so a
        /// dropped peer may still read as open until a read or write fails.
        /// </summary>
        public bool IsOpen => _isOpen && _client.Connected;

        public event Action<string>? LineReceived;
        public event Action<string>? RawReceived;
        public event Action<string>? Status;

        public TcpSession(string host, int port)
        {
            _host = host;
            _port = port;
            _client = new TcpClient();
            _client.NoDelay = true; // reduce latency
        }

        public void Open()
        {
            if (_isOpen) return;

            _client.Connect(_host, _port);
            // Assigned before the loop starts, because ReadLoopAsync returns at once when _stream
            // is null.
            _stream = _client.GetStream();

            _readCts = new CancellationTokenSource();
            _readTask = ReadLoopAsync(_readCts.Token);

            // Observe fault only if NOT cancelled (cancels are expected during normal close)
            _readTask.ContinueWith(task =>
            {
                // Exception is null when the loop finished normally, for instance after the remote
                // side closed.
                if (task.IsCanceled || task.Exception == null) return;

                var ex = task.Exception.GetBaseException();

                // These are expected when you close the session (cancel read/dispose stream/socket)
                if (ex is OperationCanceledException || ex is IOException || ex is SocketException)
                    return;

                Status?.Invoke("RX task error: " + ex.Message);
            }, TaskScheduler.Default);

            _isOpen = true;
            Status?.Invoke($"Connected to {_host}:{_port} (TCP)");
        }

        public void Close()
        {
            // Released even when the read loop has already ended (remote close); reported once.
            var wasOpen = _isOpen;

            // Not open before the read loop ends, so that its finally does not report a lost connection too.
            _isOpen = false;
            // Cancelling makes WaitAsync in the read loop throw OperationCanceledException;
            // closing the stream and client also ends a pending read.
            try { _readCts?.Cancel(); } catch { }
            try { _stream?.Close(); } catch { }
            try { _client.Close(); } catch { }

            if (wasOpen) Status?.Invoke("Disconnected.");
        }

        public void SendCommand(string cmd)
        {
            // Uses the stream and the socket's Connected flag rather than _isOpen.
            if (_stream == null || !_client.Connected)
                throw new InvalidOperationException("TCP stream not open");

            cmd = (cmd ?? string.Empty).Trim();
            if (cmd.Length == 0) return;

            try
            {
                // IMPORTANT: your protocol should end with \r
                var bytes = Encoding.ASCII.GetBytes(cmd + "\r");
                _stream.Write(bytes, 0, bytes.Length);
                Status?.Invoke("> " + cmd);
            }
            catch (IOException ex)
            {
                // Common: stream disposed due to Close() racing a write
                Status?.Invoke("TX I/O error: " + ex.Message);
                // Rethrown after reporting, so the caller still sees the failure.
                throw;
            }
            catch (SocketException ex)
            {
                Status?.Invoke("TX socket error: " + ex.Message);
                throw;
            }
        }

        private async Task ReadLoopAsync(CancellationToken ct)
        {
            if (_stream == null) return;

            var buffer = new byte[1024];

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // WaitAsync lets the token abandon a read that would otherwise wait for data
                    // indefinitely.
                    int n = await _stream.ReadAsync(buffer, 0, buffer.Length).WaitAsync(ct);
                    // Breaking here goes straight to finally, which reports the disconnect if the
                    // session was open.
                    if (n <= 0) break; // remote closed

                    // Each chunk is decoded on its own as ASCII, so bytes above 0x7F arrive as
                    // '?'.
                    string data = Encoding.ASCII.GetString(buffer, 0, n);
                    if (data.Length == 0) continue;

                    RawReceived?.Invoke(data);

                    lock (_rxBuffer)
                    {
                        // Same splitting as the serial session. Consecutive CR/LF characters count
                        // as one break, empty lines are never raised, and text after the last
                        // break is kept for the next read.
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

                                while (i + 1 < buf.Length && (buf[i + 1] == '\r' || buf[i + 1] == '\n'))
                                    i++;

                                start = i + 1;
                            }
                        }

                        if (start > 0)
                        {
                            _rxBuffer.Clear();
                            _rxBuffer.Append(buf.Substring(start));
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Close cancels the token, so this status usually follows a normal Close.
                Status?.Invoke("RX cancelled (expected).");
            }
            catch (IOException ex)
            {
                Status?.Invoke("RX I/O error: " + ex.Message);
            }
            catch (SocketException ex)
            {
                Status?.Invoke("RX socket error: " + ex.Message);
            }
            catch (Exception ex)
            {
                Status?.Invoke("RX error: " + ex.Message);
            }
            finally
            {
                // Close has already cleared _isOpen, so only an unexpected end of the loop reports
                // Disconnected here.
                bool wasOpen = _isOpen;
                _isOpen = false;
                if (wasOpen) Status?.Invoke("Disconnected.");
            }
        }

        public void Dispose()
        {
            // Close releases the stream and client; any error it throws is swallowed.
            try { Close(); } catch { }
        }
    }
}
