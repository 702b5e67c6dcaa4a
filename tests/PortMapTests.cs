/*
 * Tests the port-mapping program end to end over loopback. A static constructor starts its Main on
 * a background thread with four host maps and a backend listener owned by the test, and each test
 * connects as a real client through Send. The tests check what the backend receives, including an
 * added X_FORWARDED_FOR line, the byte totals, refused requests and the captured console.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace WindowsFormsApplication5
{
    // Starts the program once, on a free loopback port, with maps that point at a backend of the test's own.
    public class PortMapTests
    {
        /// <summary>
        /// Port 0 lets the system pick a free port. All tests share this listener, so a refused
        /// request must leave nothing in its queue.
        /// </summary>
        static TcpListener backend = new TcpListener(IPAddress.Loopback, 0);
        static StringWriter console = new StringWriter();
        static int port;

        static PortMapTests()
        {
            backend.Start();
            port = FreePort();
            String to_backend = "127.0.0.1:" + ((IPEndPoint)backend.LocalEndpoint).Port;
            // Output is redirected before Main starts, so the line each connection thread prints
            // when it ends lands in this writer.
            Console.SetOut(console);
            String[] args = { port.ToString(), "www.site-one.test=" + to_backend, "a.test=" + to_backend,
                "www.down.test=127.0.0.1:" + FreePort(), "www.name.test=localhost:" + ((IPEndPoint)backend.LocalEndpoint).Port };
            Thread thread_main = new Thread(() => 端口映射.Main(args));
            thread_main.IsBackground = true;
            thread_main.Start();
            // Main sets Port and fills maps before it binds the listener. This wait only proves
            // parsing is done, which is why Send retries its connect.
            while (端口映射.Port != port || 端口映射.maps.Count < 4)
            {
                Thread.Sleep(10);
            }
        }

        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int free = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return free;
        }

        // Sends the request and reads until the program ends the connection.
        static byte[] Send(String request)
        {
            Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            for (int i = 0; !client.Connected; i++)
            {
                try { client.Connect(IPAddress.Loopback, port); }
                catch (SocketException) { if (i > 100) throw; Thread.Sleep(50); }
            }
            client.ReceiveTimeout = 10000;
            client.Send(Encoding.Latin1.GetBytes(request));
            MemoryStream got = new MemoryStream();
            byte[] buffer = new byte[8192];
            int length;
            while ((length = client.Receive(buffer)) > 0)
            {
                got.Write(buffer, 0, length);
            }
            client.Close();
            return got.ToArray();
        }

        // A request with no body, and one whose body has bytes over 127 and, past its first 8192 bytes, a blank line.
        [Theory]
        [InlineData(0)]
        [InlineData(8200)]
        public void MappedHostReachesBackendWithForwardedFor(int body_length)
        {
            // Latin1 turns each character, U+00FF included, into one byte, so string lengths equal
            // byte counts. With 8200 characters the body's blank line starts past the first 8192
            // bytes, yet the header is expected only before the first blank line.
            String body = body_length == 0 ? "" : new String('\u00FF', body_length) + "\r\n\r\nend";
            String head = "POST / HTTP/1.1\r\nHost: www.site-one.test\r\nContent-Length: " + body.Length + "\r\n";
            String request = head + "\r\n" + body;
            String expected = head + "X_FORWARDED_FOR: 127.0.0.1\r\n\r\n" + body;
            String reply = "HTTP/1.0 200 OK\r\nContent-Length: 3\r\n\r\none";
            String received = null;
            Thread thread_backend = new Thread(() =>
            {
                Socket s = backend.AcceptSocket();
                s.ReceiveTimeout = 10000;
                byte[] buffer = new byte[8192];
                received = "";
                int length = 1;
                // The client keeps its connection open, so the backend stops once it holds as many
                // characters as expected, or when Receive returns 0.
                while (received.Length < expected.Length && length > 0)
                {
                    length = s.Receive(buffer);
                    received += Encoding.Latin1.GetString(buffer, 0, length);
                }
                s.Send(Encoding.ASCII.GetBytes(reply));
                s.Close();
            });
            thread_backend.Start();
            long in_before = 端口映射.TotalInBytes;
            long out_before = 端口映射.TotalOutBytes;

            byte[] got = Send(request);

            thread_backend.Join();
            Assert.Equal(expected, received);
            Assert.Equal(reply, Encoding.ASCII.GetString(got));
            // The in total counts the client's bytes without the added header.
            Assert.Equal(request.Length, 端口映射.TotalInBytes - in_before);
            Assert.Equal(reply.Length, 端口映射.TotalOutBytes - out_before);
        }

        // No Host line, a mapped name under 8 characters, a host missing from the map, a backend that is down,
        // a map value that is no IP address.
        [Theory]
        [InlineData("")]
        [InlineData("Host: a.test\r\n")]
        [InlineData("Host: www.unknown.test\r\n")]
        [InlineData("Host: www.down.test\r\n")]
        [InlineData("Host: www.name.test\r\n")]
        public void RefusedRequestEndsConnectionAndReachesNoBackend(String host_line)
        {
            byte[] got = Send("GET / HTTP/1.1\r\n" + host_line + "\r\n");

            // An empty reply means the program closed the connection without sending anything.
            Assert.Empty(got);
            Assert.False(backend.Pending());
        }

        [Fact]
        public void ConsoleShowsErrorAndTotals()
        {
            Send("GET / HTTP/1.1\r\nHost: www.down.test\r\n\r\n");
            // The line is printed after the client already sees the close, so this polls for up to
            // about five seconds.
            for (int i = 0; i < 100 && !console.ToString().Contains("Init Remote Socket fail!"); i++)
            {
                Thread.Sleep(50);
            }
            Assert.Contains("last_error: local_listener Error message:Init Remote Socket fail! TotalInBytes: ", console.ToString());
        }
    }
}
