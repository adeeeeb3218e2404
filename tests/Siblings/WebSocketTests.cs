/*
 * Runs the WebSocket client against a scripted server. Serve opens a loopback listener on a free
 * port and runs one exchange delegate on a background thread. That delegate reads the HTTP upgrade
 * with ReadRequest, answers with Reply101 or an error status, and then trades frames through
 * WriteFrame and ReadFrame. The test thread drives the client meanwhile, and the two sides share
 * only captured locals, which the test reads after AssertDone has joined the server thread. Any
 * exception on the server thread, a failed assertion included, lands in Fault and fails the test
 * in AssertDone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BrireTo.SelmeVex.LDWebSockets;
using Xunit;
using ErrorEventArgs = BrireTo.SelmeVex.LDWebSockets.ErrorEventArgs;

namespace BrireTo.Tests.Siblings
{
    /// <summary>
    /// The meter's status channel: the client against a small RFC 6455 server on 127.0.0.1 that
    /// the test runs on its own thread and stops when the test ends.
    /// </summary>
    public class WebSocketTests
    {
        /// <summary>
        /// A single 10-second limit covers the server's socket reads, the client's wait for the
        /// status message and the server thread join.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void Handshake_Messages_And_Close_Follow_The_Meter_Exchange()
        {
            // These locals are written on the server thread and read only after AssertDone has
            // joined it, so they hold their final values.
            string cookieSeen = null;
            string pathSeen = null;
            string commandSeen = null;
            int closeCodeSeen = -1;

            Server server = Serve(stream =>
            {
                var headers = ReadRequest(stream, out pathSeen);
                headers.TryGetValue("Cookie", out cookieSeen);
                Reply101(stream, headers["Sec-WebSocket-Key"]);

                // The meter's first message carries the socket id; the client answers it.
                WriteFrame(stream, true, 0x1, Encoding.UTF8.GetBytes("{\"sockID\":7}"));
                // RFC 6455 requires client frames to be masked, and the server asserts that the
                // client's reply is.
                ReadFrame(stream, out int opcode, out byte[] payload, out bool masked);
                Assert.True(masked);
                Assert.Equal(0x1, opcode);
                commandSeen = Encoding.UTF8.GetString(payload);

                // A status frame split in two, with a ping between the parts.
                WriteFrame(stream, false, 0x1, Encoding.UTF8.GetBytes("{\"Status\":"));
                WriteFrame(stream, true, 0x9, new byte[] { 1, 2 });
                WriteFrame(stream, true, 0x0, Encoding.UTF8.GetBytes("{\"dBA\":55.5}}"));
                ReadFrame(stream, out opcode, out payload, out masked);
                Assert.Equal(0xA, opcode);
                Assert.Equal(new byte[] { 1, 2 }, payload);

                // The client's close is answered, which ends the exchange cleanly.
                ReadFrame(stream, out opcode, out payload, out masked);
                Assert.Equal(0x8, opcode);
                // The close payload starts with the status code as a big-endian 16-bit value.
                // Echoing the frame completes the closing handshake.
                closeCodeSeen = (payload[0] << 8) | payload[1];
                WriteFrame(stream, true, 0x8, payload);
            });

            try
            {
                var log = new Logger(LogLevel.Debug);
                var socket = new WebSocket($"ws://127.0.0.1:{server.Port}/websock", log);
                socket.SetCookie(new BrireTo.SelmeVex.LDWebSockets.Net.Cookie { Name = "sessionid", Value = "abc123" });
                var messages = new List<string>();
                var statusReceived = new ManualResetEvent(false);
                bool opened = false;
                CloseEventArgs closed = null;
                socket.OnOpen += (s, e) => opened = true;
                socket.OnMessage += (s, e) =>
                {
                    Assert.True(e.IsText);
                    messages.Add(e.Data);
                    // The handler answers the socket-id message with the statuson command; any
                    // other message signals the status event.
                    if (e.Data.Contains("sockID"))
                    {
                        socket.Send("{\"command\": \"statuson\", \"rate\":2000}");
                    }
                    else
                    {
                        statusReceived.Set();
                    }
                };
                socket.OnClose += (s, e) => closed = e;

                // Connect returns only after the handshake, with OnOpen already raised, which the
                // next lines assert.
                socket.Connect();
                Assert.True(opened);
                Assert.True(socket.IsConnected);
                Assert.True(statusReceived.WaitOne(Wait));

                // Close sends code 1000 and gets the echo. AssertDone then joins the server thread
                // before any captured value is checked.
                socket.Close();
                server.AssertDone();
                Assert.False(socket.IsConnected);
                Assert.Equal("/websock", pathSeen);
                Assert.Equal("sessionid=abc123", cookieSeen);
                Assert.Equal("{\"command\": \"statuson\", \"rate\":2000}", commandSeen);
                Assert.Equal(new[] { "{\"sockID\":7}", "{\"Status\":{\"dBA\":55.5}}" }, messages);
                Assert.Equal(1000, closeCodeSeen);
                Assert.NotNull(closed);
            }
            finally
            {
                // Stopping in finally frees the port. If the client never connected, it also makes
                // AcceptTcpClient throw, which ends the server thread through the Fault catch.
                server.Listener.Stop();
            }
        }

        [Fact]
        public void Refused_Upgrade_Raises_Error_And_Close_Without_Throwing()
        {
            Server server = Serve(stream =>
            {
                ReadRequest(stream, out _);
                // A refusal instead of 101, so the upgrade fails.
                var reply = Encoding.ASCII.GetBytes("HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\n\r\n");
                stream.Write(reply, 0, reply.Length);
            });

            try
            {
                var socket = new WebSocket($"ws://127.0.0.1:{server.Port}/websock", new Logger(LogLevel.Critical));
                ErrorEventArgs error = null;
                CloseEventArgs closed = null;
                bool opened = false;
                socket.OnOpen += (s, e) => opened = true;
                socket.OnError += (s, e) => error = e;
                socket.OnClose += (s, e) => closed = e;

                // Connect does not throw; the failure shows only through OnError and OnClose.
                socket.Connect();

                Assert.False(opened);
                Assert.False(socket.IsConnected);
                Assert.NotNull(error);
                Assert.Contains("401", error.Message);
                Assert.NotNull(closed);
                server.AssertDone();
            }
            finally
            {
                server.Listener.Stop();
            }
        }

        #region Server side

        /// <summary>A one-connection server on 127.0.0.1 running on its own thread.</summary>
        private sealed class Server
        {
            public TcpListener Listener;
            public Thread Thread;
            public Exception Fault;

            public int Port
            {
                // The port is read back from LocalEndpoint because the listener binds port 0 and
                // the system picks a free one.
                get { return ((IPEndPoint)Listener.LocalEndpoint).Port; }
            }

            public void AssertDone()
            {
                // A join that times out fails the test, and so does any exception the server
                // stored.
                Assert.True(Thread.Join(Wait));
                Assert.Null(Fault);
            }
        }

        private static Server Serve(Action<Stream> exchange)
        {
            var server = new Server { Listener = new TcpListener(IPAddress.Loopback, 0) };
            server.Listener.Start();
            server.Thread = new Thread(() =>
            {
                try
                {
                    using (var client = server.Listener.AcceptTcpClient())
                    {
                        // With a receive timeout, a client that stops sending makes the server's
                        // read throw instead of hanging the thread.
                        client.ReceiveTimeout = (int)Wait.TotalMilliseconds;
                        exchange(client.GetStream());
                    }
                }
                catch (Exception ex)
                {
                    server.Fault = ex;
                }
            }) { IsBackground = true };
            server.Thread.Start();
            return server;
        }

        private static Dictionary<string, string> ReadRequest(Stream stream, out string path)
        {
            var bytes = new List<byte>();
            // Reading one byte at a time up to the blank line (CRLF CRLF) consumes no frame bytes
            // sent right after the header, which ReadFrame needs next.
            while (bytes.Count < 4 || !(bytes[bytes.Count - 4] == '\r' && bytes[bytes.Count - 3] == '\n' && bytes[bytes.Count - 2] == '\r' && bytes[bytes.Count - 1] == '\n'))
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }
                bytes.Add((byte)b);
            }
            var lines = Encoding.ASCII.GetString(bytes.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // The request line has the form "GET /websock HTTP/1.1", so its second token is the
            // path.
            path = lines[0].Split(' ')[1];
            // Header names compare case-insensitively, so Sec-WebSocket-Key is found whatever
            // casing the client sends.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            return headers;
        }

        private static void Reply101(Stream stream, string key)
        {
            string accept;
            using (var sha1 = SHA1.Create())
            {
                // The RFC 6455 accept value is the Base64 of the SHA-1 of the client key
                // concatenated with the protocol's fixed GUID.
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            }
            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(reply, 0, reply.Length);
        }

        private static void WriteFrame(Stream stream, bool fin, int opcode, byte[] payload)
        {
            // The first byte holds the FIN bit (0x80) and the opcode. The second byte carries no
            // mask bit, because server frames go unmasked.
            var frame = new List<byte> { (byte)((fin ? 0x80 : 0) | opcode) };
            // Lengths under 126 fit in one byte. Longer ones use the marker 126 followed by a
            // 16-bit big-endian length, e.g. 300 is sent as 126, 0x01, 0x2C.
            if (payload.Length < 126)
            {
                frame.Add((byte)payload.Length);
            }
            else
            {
                frame.Add(126);
                frame.Add((byte)(payload.Length >> 8));
                frame.Add((byte)payload.Length);
            }
            frame.AddRange(payload);
            stream.Write(frame.ToArray(), 0, frame.Count);
        }

        private static void ReadFrame(Stream stream, out int opcode, out byte[] payload, out bool masked)
        {
            var head = ReadBytes(stream, 2);
            opcode = head[0] & 0x0F;
            masked = (head[1] & 0x80) != 0;
            // The low seven bits give the length, and 126 means a 16-bit extended length follows.
            int length = head[1] & 0x7F;
            if (length == 126)
            {
                var ext = ReadBytes(stream, 2);
                length = (ext[0] << 8) | ext[1];
            }
            // In a masked frame, the 4-byte masking key sits between the length and the payload.
            var mask = masked ? ReadBytes(stream, 4) : new byte[4];
            payload = ReadBytes(stream, length);
            for (int i = 0; i < payload.Length; i++)
            {
                // Unmasking XORs each payload byte with key byte i mod 4.
                payload[i] ^= mask[i % 4];
            }
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                // Read may return fewer bytes than asked, so the loop continues. A return of 0
                // means the peer closed the connection, which is raised as EndOfStreamException.
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return buffer;
        }

        #endregion
    }
}
