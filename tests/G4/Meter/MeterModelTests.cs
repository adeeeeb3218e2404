/*
 * Checks that when a meter's HTTP reply to an SDK command carries a failure ResultCode,
 * CancelZModem returns that code as its LDError.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.LDCommon.Core;
using Xunit;

namespace BrireTo.Tests.G4.Meter
{
    /// <summary>
    /// A meter's SDK command over HTTP, answered by a listener on this machine.
    /// </summary>
    public class MeterModelTests
    {
        [Fact]
        public void FailedSdkCommandReportsTheMetersResultCode()
        {
            // Binding port 0 lets the system choose a free port; the socket is stopped at once so
            // HttpListener can take that port instead.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Start();
                // The one reply is served on a worker thread because GetContext blocks until the
                // meter's request arrives.
                Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    // The failure code goes out as its integer value, and the assertion expects
                    // the same LDError back.
                    byte[] reply = Encoding.UTF8.GetBytes($"{{\"ResultCode\":{(int)LDError.LDERR_FileInUseByServer},\"Result\":\"busy\"}}");
                    context.Response.ContentLength64 = reply.Length;
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                });

                // The meter reaches the listener through DownloadPort on localhost.
                var meter = new MeterModel { IpAddress = "localhost", DownloadPort = port };

                Assert.Equal(LDError.LDERR_FileInUseByServer, meter.CancelZModem());
            }
        }
    }
}
