/*
 * Implements a blocking WebSocket client over a TcpClient. Connect opens the TCP connection, does
 * the HTTP upgrade handshake and starts a background receive thread; that thread reads frames,
 * answers pings and close frames, joins fragmented messages and raises the events. The caller's
 * thread and the receive thread can both write frames, so every write goes through SendFrame under
 * a send lock. The state, guarded by _stateLock, moves from New to Connecting to Open to Closing
 * to Closed, and Connect may start again from Closed. The receive thread's finally block finishes
 * an opened connection: it closes the socket, raises OnClose and sets _receiveDone, which Close
 * waits on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BrireTo.SelmeVex.LDWebSockets
{
    /// <summary>
    /// A WebSocket client (RFC 6455) over a plain TCP connection, for the meter's "ws://" status
    /// channel. Connect and Close are synchronous; messages, errors and the close arrive as events
    /// raised on the client's receive thread. A failed Connect does not throw: it raises OnError,
    /// then OnClose with code 1006.
    /// </summary>
    public class WebSocket : IDisposable
    {
        #region Constants

        /// <summary>
        /// Fixed GUID that RFC 6455 appends to the client key before hashing it into the
        /// Sec-WebSocket-Accept value.
        /// </summary>
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        /// <summary>
        /// RFC 6455 close codes. 1000 is sent by Close, 1002 when a received frame breaks the
        /// protocol, and 1006 is the code logged when the stream ends without a close frame.
        /// </summary>
        private const ushort NormalClosure = 1000;
        private const ushort ProtocolError = 1002;
        private const ushort AbnormalClosure = 1006;

        /// <summary>
        /// How long Connect waits for the TCP connection and for the server's handshake reply.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// How long Close waits for the server to answer the close frame before dropping the
        /// connection.
        /// </summary>
        private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);

        #endregion

        #region Member Variables

        private readonly Uri _uri;
        private readonly IWebSocketLogger _log;
        private readonly List<Net.Cookie> _cookies = new List<Net.Cookie>();
        /// <summary>
        /// Guards _state, _cookies, _client and _closeSent. _stream is read under _sendLock
        /// instead.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Keeps whole frames from interleaving when Send, the pong reply and the close frame are
        /// written from different threads.
        /// </summary>
        private readonly object _sendLock = new object();
        private readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();
        /// <summary>
        /// Starts set, is reset when a connection opens, and is set again only after the receive
        /// loop has raised OnClose. It is therefore set whenever no receive loop is running, and
        /// Close waits on it.
        /// </summary>
        private readonly ManualResetEvent _receiveDone = new ManualResetEvent(true);

        private TcpClient _client;
        private Stream _stream;
        private Thread _receiveThread;
        private WebSocketState _state = WebSocketState.New;
        /// <summary>
        /// Per-connection flags, both cleared by Connect. _closeSent keeps the close frame to a
        /// single send. _closeRaised is swapped with Interlocked so OnClose fires once, whether it
        /// comes from a failed Connect or from the receive loop.
        /// </summary>
        private bool _closeSent;
        private int _closeRaised;

        #endregion

        #region Constructors

        public WebSocket(string url, IWebSocketLogger log)
        {
            if (url == null)
            {
                throw new ArgumentNullException(nameof(url));
            }

            _uri = new Uri(url);
            // new Uri throws on a malformed address before this check. Only the plain ws scheme
            // passes; wss and http are rejected here.
            if (_uri.Scheme != "ws")
            {
                throw new ArgumentException("Only ws:// addresses are supported: " + url, nameof(url));
            }

            // A logger at Critical writes nothing, because no message is logged at that level.
            _log = log ?? new Logger(LogLevel.Critical);
        }

        #endregion

        #region Events

        public event EventHandler OnOpen;

        public event EventHandler<MessageEventArgs> OnMessage;

        public event EventHandler<ErrorEventArgs> OnError;

        public event EventHandler<CloseEventArgs> OnClose;

        #endregion

        #region Properties

        public bool IsConnected
        {
            // Reads _state without the lock. The answer can be stale by the time the caller acts
            // on it.
            get { return _state == WebSocketState.Open; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a cookie to the opening handshake; a cookie of the same name is replaced. It takes
        /// effect at the next Connect.
        /// </summary>
        public void SetCookie(Net.Cookie cookie)
        {
            if (cookie == null)
            {
                throw new ArgumentNullException(nameof(cookie));
            }

            lock (_stateLock)
            {
                // Replacement is by exact, case-sensitive name match.
                _cookies.RemoveAll(c => c.Name == cookie.Name);
                _cookies.Add(cookie);
            }
        }

        public void Connect()
        {
            List<Net.Cookie> cookies;
            lock (_stateLock)
            {
                // A second Connect while one is in progress or open is a no-op. Only New and
                // Closed go on to connect.
                if (_state == WebSocketState.Connecting || _state == WebSocketState.Open || _state == WebSocketState.Closing)
                {
                    _log.Info("Connect(): the connection is already " + _state);
                    return;
                }
                _state = WebSocketState.Connecting;
                _closeSent = false;
                _closeRaised = 0;
                // The cookies are copied under the lock, so a SetCookie during the handshake does
                // not change the request being built.
                cookies = _cookies.ToList();
            }

            _log.Debug("Connect(): connecting to " + _uri);
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                // BeginConnect with a wait handle gives the TCP connect a timeout. On timeout the
                // TimeoutException reaches the catch, which closes the half-opened client.
                var pending = client.BeginConnect(_uri.Host, _uri.Port, null, null);
                if (!pending.AsyncWaitHandle.WaitOne(ConnectTimeout))
                {
                    throw new TimeoutException("No connection to " + _uri.Host + ":" + _uri.Port + " within " + ConnectTimeout.TotalSeconds + " s.");
                }
                client.EndConnect(pending);
                client.NoDelay = true;

                var stream = client.GetStream();
                // The receive timeout applies only while the handshake reply is read. It is then
                // set back to 0, meaning no timeout, so the receive loop can block indefinitely
                // waiting for frames.
                client.ReceiveTimeout = (int)ConnectTimeout.TotalMilliseconds;
                Handshake(stream, cookies);
                client.ReceiveTimeout = 0;

                lock (_stateLock)
                {
                    _client = client;
                    _stream = stream;
                    _state = WebSocketState.Open;
                    // The receive loop has not started yet, so the event must be reset here.
                    // Otherwise a Close that starts now would find it still set from before and
                    // return at once.
                    _receiveDone.Reset();
                }
            }
            catch (Exception ex)
            {
                client?.Close();
                lock (_stateLock)
                {
                    _state = WebSocketState.Closed;
                }
                _log.Error("Connect(): " + ex.Message);
                // OnError comes before OnClose, and OnClose is raised here on the caller's thread
                // because no receive thread exists yet.
                RaiseError("The connection could not be opened: " + ex.Message);
                RaiseClose();
                return;
            }

            _log.Debug("Connect(): open");
            _receiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "WebSocket " + _uri };
            // The thread is a background thread, so it does not keep the process alive. It already
            // runs before OnOpen is raised, so OnMessage can fire on it before or during OnOpen
            // handlers.
            _receiveThread.Start();

            try
            {
                OnOpen?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _log.Error("OnOpen handler failed: " + ex.Message);
                RaiseError("An OnOpen handler failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a text message. On a connection that is not open it raises OnError and sends
        /// nothing.
        /// </summary>
        public void Send(string data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // _state is read without the lock. A connection closing at the same moment shows up
            // instead as an exception from SendFrame.
            if (_state != WebSocketState.Open)
            {
                _log.Error("Send(): the connection is not open (" + _state + ")");
                RaiseError("The message was not sent: the connection is not open.");
                return;
            }

            try
            {
                SendFrame(Opcode.Text, Encoding.UTF8.GetBytes(data));
            }
            catch (Exception ex)
            {
                _log.Error("Send(): " + ex.Message);
                RaiseError("The message was not sent: " + ex.Message);
                // A failed write leaves the stream unusable. Dropping the socket makes the receive
                // loop end and raise OnClose.
                Abort();
            }
        }

        /// <summary>
        /// Sends a close frame and waits (up to CloseTimeout) for the server's reply; OnClose has
        /// been raised when it returns. Called from an event handler, it only starts the close.
        /// </summary>
        public void Close()
        {
            lock (_stateLock)
            {
                // In Connecting the state is left as it is. The close frame then cannot be sent
                // (there is no stream yet, and the failure is only logged), and the wait returns
                // at once because _receiveDone is still set.
                if (_state == WebSocketState.New || _state == WebSocketState.Closed)
                {
                    return;
                }
                if (_state == WebSocketState.Open)
                {
                    _state = WebSocketState.Closing;
                }
            }

            _log.Debug("Close(): closing " + _uri);
            SendClose(NormalClosure);

            // On the receive thread, waiting would deadlock: _receiveDone is set only when this
            // same thread leaves its loop. So the close frame is sent and the loop finishes the
            // close after the handler returns.
            if (Thread.CurrentThread == _receiveThread)
            {
                return;
            }

            if (!_receiveDone.WaitOne(CloseTimeout))
            {
                _log.Info("Close(): no close reply from the server, dropping the connection");
                Abort();
                // After Abort the receive loop's blocked read fails, so this second wait normally
                // ends quickly once OnClose has been raised.
                _receiveDone.WaitOne(CloseTimeout);
            }
        }

        /// <summary>
        /// Closes on a pool thread and returns at once.
        /// </summary>
        public void CloseAsync()
        {
            ThreadPool.QueueUserWorkItem(_ => Close());
        }

        public void Dispose()
        {
            // Dispose only closes the connection.
            Close();
        }

        #endregion

        #region Handshake

        private void Handshake(Stream stream, IEnumerable<Net.Cookie> cookies)
        {
            var keyBytes = new byte[16];
            // A 16-byte random nonce, which Base64 turns into the 24-character key RFC 6455 asks
            // for.
            _random.GetBytes(keyBytes);
            string key = Convert.ToBase64String(keyBytes);

            var request = new StringBuilder();
            request.Append("GET ").Append(_uri.PathAndQuery).Append(" HTTP/1.1\r\n");
            request.Append("Host: ").Append(_uri.Authority).Append("\r\n");
            request.Append("Upgrade: websocket\r\n");
            request.Append("Connection: Upgrade\r\n");
            request.Append("Sec-WebSocket-Key: ").Append(key).Append("\r\n");
            request.Append("Sec-WebSocket-Version: 13\r\n");
            // Cookies with a null or empty name are left out, and the rest are joined as "a=1;
            // b=2" on a single Cookie header.
            var cookieList = cookies.Where(c => !String.IsNullOrEmpty(c.Name)).ToList();
            if (cookieList.Count > 0)
            {
                request.Append("Cookie: ").Append(String.Join("; ", cookieList.Select(c => c.ToString()))).Append("\r\n");
            }
            request.Append("\r\n");

            byte[] requestBytes = Encoding.ASCII.GetBytes(request.ToString());
            stream.Write(requestBytes, 0, requestBytes.Length);
            stream.Flush();

            string[] lines = ReadHttpHeader(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] status = lines[0].Split(' ');
            // A reply like "HTTP/1.1 101 Switching Protocols" splits into "HTTP/1.1" and "101",
            // which passes. Any other status, such as 200 or 403, is a refused upgrade.
            if (status.Length < 2 || !status[0].StartsWith("HTTP/") || status[1] != "101")
            {
                throw new IOException("The server refused the upgrade: " + lines[0]);
            }

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    // Header names compare case-insensitively. A repeated header keeps its last
                    // value, and lines with no colon or a colon first are skipped.
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }

            if (!headers.TryGetValue("Upgrade", out string upgrade) || !upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("The server's reply has no \"Upgrade: websocket\" header.");
            }

            string expected;
            using (var sha1 = SHA1.Create())
            {
                // The server must answer Base64(SHA-1(key + AcceptGuid)). A match proves the reply
                // was made for this request's key.
                expected = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptGuid)));
            }
            if (!headers.TryGetValue("Sec-WebSocket-Accept", out string accept) || accept != expected)
            {
                throw new IOException("The server's Sec-WebSocket-Accept does not match the key sent.");
            }
        }

        /// <summary>
        /// Reads byte by byte up to the blank line, so no frame data after the header is taken.
        /// </summary>
        private static string ReadHttpHeader(Stream stream)
        {
            var header = new List<byte>();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new IOException("The server closed the connection during the handshake.");
                }
                header.Add((byte)b);
                int n = header.Count;
                // The loop stops on the first CRLF CRLF. The returned text leaves out those four
                // bytes, so splitting on CRLF gives no empty trailing lines.
                if (n >= 4 && header[n - 4] == '\r' && header[n - 3] == '\n' && header[n - 2] == '\r' && header[n - 1] == '\n')
                {
                    return Encoding.ASCII.GetString(header.ToArray(), 0, n - 4);
                }
                // The reply is limited to 16384 bytes, so a server that never sends the blank line
                // cannot make the list grow without bound.
                if (n > 16384)
                {
                    throw new IOException("The server's handshake reply is too long.");
                }
            }
        }

        #endregion

        #region Frames

        private void ReceiveLoop()
        {
            // The code stays 1006 unless a close frame arrives, so a stream that simply ends is
            // logged as an abnormal closure.
            ushort code = AbnormalClosure;
            Opcode messageOpcode = Opcode.Text;
            MemoryStream fragments = null;

            try
            {
                while (true)
                {
                    if (!ReadFrame(_stream, out bool fin, out Opcode opcode, out byte[] payload))
                    {
                        break;
                    }

                    if (opcode == Opcode.Close)
                    {
                        // The close code is big-endian in the first two payload bytes; for
                        // example, 0x03 0xE8 gives 1000. An empty close payload counts as 1000.
                        // The same code is echoed back to the server.
                        code = payload.Length >= 2 ? (ushort)((payload[0] << 8) | payload[1]) : NormalClosure;
                        lock (_stateLock)
                        {
                            _state = WebSocketState.Closing;
                        }
                        SendClose(code);
                        break;
                    }

                    if (opcode == Opcode.Ping)
                    {
                        // Each ping is answered at once with a pong that carries the same payload.
                        SendFrame(Opcode.Pong, payload);
                        continue;
                    }

                    if (opcode == Opcode.Pong)
                    {
                        continue;
                    }

                    if (opcode == Opcode.Continuation)
                    {
                        if (fragments == null)
                        {
                            throw new InvalidDataException("A continuation frame arrived with no message to continue.");
                        }
                        fragments.Write(payload, 0, payload.Length);
                        if (fin)
                        {
                            // A fragmented message is delivered once, when its final continuation
                            // arrives, under the opcode of its first frame. A continuation with no
                            // message in progress is a protocol error.
                            DeliverMessage(messageOpcode, fragments.ToArray());
                            fragments = null;
                        }
                        continue;
                    }

                    if (opcode != Opcode.Text && opcode != Opcode.Binary)
                    {
                        // Reserved and unknown opcodes are rejected here. They go through the
                        // InvalidDataException path, which sends close code 1002.
                        throw new InvalidDataException("Unknown frame opcode " + (int)opcode + ".");
                    }

                    if (fin)
                    {
                        DeliverMessage(opcode, payload);
                    }
                    else
                    {
                        // A Text or Binary frame without FIN starts buffering. The opcode is kept
                        // because continuation frames carry only opcode 0.
                        messageOpcode = opcode;
                        fragments = new MemoryStream();
                        fragments.Write(payload, 0, payload.Length);
                    }
                }
            }
            catch (InvalidDataException ex)
            {
                code = ProtocolError;
                _log.Error("ReceiveLoop(): " + ex.Message);
                RaiseError(ex.Message);
                // A protocol error is answered with a 1002 close frame before the finally block
                // drops the socket.
                SendClose(ProtocolError);
            }
            catch (Exception ex)
            {
                // A read broken by our own Abort during Close is the expected end, not an error.
                if (_state != WebSocketState.Closing && _state != WebSocketState.Closed)
                {
                    _log.Error("ReceiveLoop(): " + ex.Message);
                    RaiseError("The connection was lost: " + ex.Message);
                }
            }
            finally
            {
                lock (_stateLock)
                {
                    _state = WebSocketState.Closed;
                    // Closing the client here also covers a server-initiated close, so the socket
                    // never outlives the loop.
                    _client?.Close();
                    _client = null;
                }
                _log.Debug("ReceiveLoop(): closed, code " + code);
                RaiseClose();
                // This is set after OnClose, so a Close blocked on it returns only once OnClose
                // handlers have run.
                _receiveDone.Set();
            }
        }

        private void DeliverMessage(Opcode opcode, byte[] payload)
        {
            try
            {
                // A handler exception is reported as OnError and does not end the receive loop.
                OnMessage?.Invoke(this, new MessageEventArgs(opcode, payload));
            }
            catch (Exception ex)
            {
                _log.Error("OnMessage handler failed: " + ex.Message);
                RaiseError("An OnMessage handler failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads one frame. Returns false when the stream ends before a frame begins; a frame cut
        /// short throws.
        /// </summary>
        private static bool ReadFrame(Stream stream, out bool fin, out Opcode opcode, out byte[] payload)
        {
            fin = false;
            opcode = Opcode.Close;
            payload = null;

            var head = new byte[2];
            // A read of 0 bytes at a frame boundary is a clean end of stream. If only one header
            // byte arrived, the second is read separately.
            int first = stream.Read(head, 0, 2);
            if (first == 0)
            {
                return false;
            }
            if (first == 1)
            {
                ReadExactly(stream, head, 1, 1);
            }

            fin = (head[0] & 0x80) != 0;
            // Bits 0x70 are RSV1 to RSV3. The low nibble is cast to Opcode without a range check;
            // ReceiveLoop rejects values that are not defined.
            if ((head[0] & 0x70) != 0)
            {
                throw new InvalidDataException("A frame has reserved bits set, but no extension was agreed.");
            }
            opcode = (Opcode)(head[0] & 0x0F);
            bool masked = (head[1] & 0x80) != 0;
            long length = head[1] & 0x7F;

            if (length == 126)
            {
                var ext = new byte[2];
                ReadExactly(stream, ext, 0, 2);
                // The 126 marker means a 16-bit big-endian length follows; for example, 0x01 0x00
                // gives 256.
                length = (ext[0] << 8) | ext[1];
            }
            else if (length == 127)
            {
                var ext = new byte[8];
                ReadExactly(stream, ext, 0, 8);
                length = 0;
                for (int i = 0; i < 8; i++)
                {
                    length = (length << 8) | ext[i];
                }
                // A 64-bit length with its top bit set reads as negative. Lengths over
                // Int32.MaxValue cannot fit in one byte array, so both are rejected.
                if (length < 0 || length > Int32.MaxValue)
                {
                    throw new InvalidDataException("A frame is too long: " + length + " bytes.");
                }
            }

            var mask = new byte[4];
            if (masked)
            {
                ReadExactly(stream, mask, 0, 4);
            }

            payload = new byte[length];
            ReadExactly(stream, payload, 0, payload.Length);
            if (masked)
            {
                for (int i = 0; i < payload.Length; i++)
                {
                    // Server frames should be unmasked, but a masked one is still accepted and
                    // unmasked with the 4-byte key in rotation.
                    payload[i] ^= mask[i % 4];
                }
            }
            return true;
        }

        private static void ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                // Stream.Read can return fewer bytes than asked, so the loop repeats until count
                // bytes are in. A return of 0 means the peer ended the connection partway through.
                int read = stream.Read(buffer, offset, count);
                if (read <= 0)
                {
                    throw new EndOfStreamException("The connection ended in the middle of a frame.");
                }
                offset += read;
                count -= read;
            }
        }

        /// <summary>
        /// Writes one final frame, masked as RFC 6455 requires of a client.
        /// </summary>
        private void SendFrame(Opcode opcode, byte[] payload)
        {
            // The capacity of payload length + 14 covers the largest header: 2 bytes, plus 8 for
            // the extended length, plus 4 for the mask.
            var frame = new MemoryStream(payload.Length + 14);
            frame.WriteByte((byte)(0x80 | (byte)opcode));
            if (payload.Length < 126)
            {
                // Lengths up to 125 fit in the 7-bit field. A 300-byte payload instead writes 0xFE
                // (mask bit plus 126), then 0x01 and 0x2C.
                frame.WriteByte((byte)(0x80 | payload.Length));
            }
            else if (payload.Length <= UInt16.MaxValue)
            {
                frame.WriteByte(0x80 | 126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(0x80 | 127);
                long length = payload.Length;
                for (int shift = 56; shift >= 0; shift -= 8)
                {
                    frame.WriteByte((byte)(length >> shift));
                }
            }

            var mask = new byte[4];
            // The generator is shared by all threads that send frames, so drawing the mask is
            // serialized.
            lock (_random)
            {
                _random.GetBytes(mask);
            }
            frame.Write(mask, 0, 4);
            for (int i = 0; i < payload.Length; i++)
            {
                frame.WriteByte((byte)(payload[i] ^ mask[i % 4]));
            }

            lock (_sendLock)
            {
                var stream = _stream;
                if (stream == null)
                {
                    // _stream is null until the first successful Connect, so a send before then
                    // throws here.
                    throw new IOException("The connection is not open.");
                }
                // GetBuffer can be longer than the data written, so only frame.Length bytes go
                // out.
                stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Sends the close frame once; a failure to send only means the connection is already
        /// gone.
        /// </summary>
        private void SendClose(ushort code)
        {
            lock (_stateLock)
            {
                if (_closeSent)
                {
                    return;
                }
                // The flag is set before the send is tried, so a failed attempt is not retried by
                // a later Close.
                _closeSent = true;
            }

            var payload = new byte[] { (byte)(code >> 8), (byte)code };
            try
            {
                SendFrame(Opcode.Close, payload);
            }
            catch (Exception ex)
            {
                _log.Debug("SendClose(): " + ex.Message);
            }
        }

        /// <summary>
        /// Drops the TCP connection; the receive loop then ends and raises OnClose.
        /// </summary>
        private void Abort()
        {
            lock (_stateLock)
            {
                if (_state == WebSocketState.Open)
                {
                    _state = WebSocketState.Closing;
                }
                // Closing the TcpClient makes the receive thread's blocked Read throw. The Closing
                // state set above keeps that exception from being reported as a lost connection.
                _client?.Close();
            }
        }

        #endregion

        #region Event Helpers

        private void RaiseError(string message)
        {
            try
            {
                // A handler exception is only logged, so a failing OnError handler cannot break
                // the send or receive path that reported the error.
                OnError?.Invoke(this, new ErrorEventArgs(message));
            }
            catch (Exception ex)
            {
                _log.Error("OnError handler failed: " + ex.Message);
            }
        }

        private void RaiseClose()
        {
            // The first caller to swap 0 for 1 raises the event, and every later call in the same
            // connection returns here.
            if (Interlocked.Exchange(ref _closeRaised, 1) != 0)
            {
                return;
            }

            try
            {
                OnClose?.Invoke(this, new CloseEventArgs());
            }
            catch (Exception ex)
            {
                _log.Error("OnClose handler failed: " + ex.Message);
            }
        }

        #endregion
    }
}
