/*
 * Relays one accepted client TCP connection to a backend chosen from the request's Host header,
 * copying bytes both ways on two threads. local_listener is the entry point. It reads client
 * chunks into LocalBuffer, and on the first chunk InitRemoteSocket looks the host up in the shared
 * 端口映射.maps, connects, and starts remote_listener to copy backend replies back. Chunks that end
 * the request headers get an X_FORWARDED_FOR line with the client address, and Content-Length
 * tracking lets body chunks pass unchanged. Both pumps add their byte counts to shared totals with
 * Interlocked, and the pump that stops last closes both sockets.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WindowsFormsApplication5
{
    class PortMap
    {
        public const int BufferLength = 8192;
        public Socket LocalSocket;
        public Socket RemoteSocket;
        /// <summary>
        /// Reused for every client read, so bytes past the latest read length can be left over from
        /// earlier, longer reads.
        /// </summary>
        byte[] LocalBuffer = new byte[BufferLength];
        byte[] RemoteBuffer = new byte[BufferLength];
        /// <summary>
        /// Each flag is set only by its own pump when it stops; both are read at the end of each
        /// pump to decide who closes the sockets.
        /// </summary>
        Boolean local_stop_signal = false;
        Boolean remote_stop_signal = false;
        /// <summary>
        /// Request body bytes still expected after the last header chunk. Any value of zero or less
        /// means the next chunk is treated as one that may hold headers.
        /// </summary>
        long body_left = 0;
        /// <summary>
        /// Each failure overwrites this, so it keeps only the latest message.
        /// </summary>
        public String last_error;

        /// <summary>
        /// Stays null until a backend connect succeeds, which the close test in local_listener
        /// relies on.
        /// </summary>
        Thread thread_remote;

        public PortMap(Socket LocalSocket)
        {
            this.LocalSocket = LocalSocket;
        }

        /// <summary>
        /// Returns true at once when a backend is already connected, so only the first client chunk
        /// is parsed.
        /// </summary>
        public Boolean InitRemoteSocket()
        {
            if (this.RemoteSocket != null)
            {
                return true;
            }
            String remote = null;                                                      // remote ip
            int remote_port = global::端口映射.Port;// we do not use it.
            // extract message from buffer
            String str_localbuffer = Encoding.Default.GetString(this.LocalBuffer);
            // extract host name  Host:www.example-site.example\r\n
            String[] strtmp = str_localbuffer.Split(new String[] { "Host:" }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (strtmp.Length != 2)
            {
                return false;
            }
            String temp_end = strtmp[1];
            strtmp = temp_end.Split(new String[] { "\r\n" }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (strtmp.Length != 2)
            {
                return false;
            }
            // For "Host: a.example\r\n", the first split leaves " a.example\r\n...", the second
            // keeps " a.example", and removing spaces gives "a.example".
            remote = strtmp[0].Replace(" ", "");    // ip address
            // Host values shorter than eight characters fail before the map lookup.
            if (remote.Length < 8)
            {
                return false;
            }
            //被映射端的完整http地址url = http://192.168.177.220:80/
            remote = global::端口映射.maps.Get(remote);
            if (remote == null)
            {
                return false;
            }

            // 获取远程主机port和address  192.168.177.237:80
            strtmp = remote.Split(new String[] { ":" }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (strtmp.Length == 2)
            {
                remote = strtmp[0];
                remote_port = Convert.ToInt32(strtmp[1]);
            }
            else
            {
                remote = strtmp[0];
                remote_port = 80;
            }
            // A mapped value that is not an IP literal throws here, which is not caught in this
            // method and ends up in local_listener's catch.
            IPAddress ip = IPAddress.Parse(remote);
            IPEndPoint ie = new IPEndPoint(ip, remote_port);
            // we 重新生成一个发生方端口，用于连接目标机
            RemoteSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                RemoteSocket.Connect(ie);
            }
            catch (Exception e)
            {
                last_error = "Connect to Remote fail:" + e.Message;
                return false;
            }
            // The reply pump starts only after a successful connect, as a background thread so it
            // does not keep the process alive.
            this.thread_remote = new Thread(remote_listener);
            this.thread_remote.IsBackground = true;
            this.thread_remote.Start();
            return true;
        }

        /// <summary>
        /// Inserts "key: value" as the last header line before the blank line, using
        /// Encoding.Default; input with no blank line comes back unchanged.
        /// </summary>
        byte[] header_add_key_value(byte[] base_byte, String key, String value)
        {
            String str1 = Encoding.Default.GetString(base_byte);
            String[] tmps = str1.Split(new String[] { "\r\n\r\n" }, 2, StringSplitOptions.None);

            if (tmps.Count() != 2)
            {
                return base_byte;
            }
            String str_tmp1 = tmps[0];
            String str_tmp2 = tmps[1];
            String str_new = key + ": " + value;
            return Encoding.Default.GetBytes(str_tmp1 + "\r\n" + str_new + "\r\n\r\n" + str_tmp2);
        }

        /// <summary>
        /// msg goes just before the blank line that ends the headers. Because msg starts with
        /// "\r\n", it becomes a header line of its own. A chunk with no "\r\n\r\n" is returned
        /// unchanged. Latin1 turns each byte into one char and back, so the body stays as it was.
        /// </summary>
        byte[] header_appand_msg(byte[] base_byte, String msg)
        {
            String str1 = Encoding.Latin1.GetString(base_byte);
            String[] tmps = str1.Split(new String[] { "\r\n\r\n" }, 2, StringSplitOptions.None);

            if (tmps.Count() != 2)
            {
                return base_byte;
            }
            String str_tmp1 = tmps[0];
            String str_tmp2 = tmps[1];
            return Encoding.Latin1.GetBytes(str_tmp1 + msg + "\r\n\r\n" + str_tmp2);
        }

        /// <summary>
        /// Returns the input unchanged when there is no blank line or str_socket1 is not found past
        /// the first header character; otherwise rejoins headers and rest with the blank line
        /// through Encoding.Default.
        /// </summary>
        byte[] respond_header_modify(byte[] base_byte_header, String str_socket1, String str_socket2)
        {
            String str1 = Encoding.Default.GetString(base_byte_header);
            String[] tmps = str1.Split(new String[] { "\r\n\r\n" }, 2, StringSplitOptions.None);

            if (tmps.Count() != 2)
            {
                return base_byte_header;
            }
            String str_tmp1 = tmps[0];
            String str_tmp2 = tmps[1];

            if (str_tmp1.IndexOf(str_socket1) <= 0)
            {
                return base_byte_header;
            }
            byte[] changed_byte = Encoding.Default.GetBytes(str_tmp1 + "\r\n\r\n" + str_tmp2);
            return changed_byte;
        }
        public void local_listener()
        {
            // A Receive wait longer than 120000 ms (two minutes) throws, which ends this pump
            // through the catch.
            LocalSocket.ReceiveTimeout = 120000;
            int length = 0;

            try
            {
                while (true)
                {
                    length = LocalSocket.Receive(LocalBuffer);

                    Boolean ok = this.InitRemoteSocket();
                    if (!ok)
                    {
                        throw new Exception("Init Remote Socket fail!");
                    }

                    Interlocked.Add(ref global::端口映射.TotalInBytes, length);

                    String Local_ip = ((IPEndPoint)LocalSocket.RemoteEndPoint).Address.ToString();
                    String Local_ip_str = "\r\nX_FORWARDED_FOR: " + Local_ip;
                    byte[] received = new byte[length];
                    // Only the bytes of this read are copied, because LocalBuffer may still hold
                    // stale bytes beyond length.
                    Array.Copy(this.LocalBuffer, received, length);
                    // Chunks go on unchanged while the request's Content-Length is not used up:
                    // they are body. The chunk that ends the headers gets the line.
                    byte[] forward = received;
                    if (body_left > 0)
                    {
                        body_left -= length;
                    }
                    else
                    {
                        forward = header_appand_msg(received, Local_ip_str); // add x_q
                        String[] head_body = Encoding.Latin1.GetString(received).Split(new String[] { "\r\n\r\n" }, 2, StringSplitOptions.None);
                        int at = head_body[0].IndexOf("\r\nContent-Length:", StringComparison.OrdinalIgnoreCase);
                        // The text after "\r\nContent-Length:" is 17 characters on. For " 300"
                        // with 100 body bytes in this chunk, body_left becomes 200; the next
                        // chunks of 150 and 120 bring it to 50, then -70. A failed parse sets
                        // body_left to 0.
                        if (head_body.Length == 2 && at >= 0 && long.TryParse(head_body[0].Substring(at + 17).Split('\r')[0], out body_left))
                        {
                            body_left -= head_body[1].Length;
                        }
                    }

                    // A zero-length read is still passed to Send, as an empty send, before the
                    // shutdown below.
                    RemoteSocket.Send(forward, 0, forward.Length, SocketFlags.None);
                    // Zero bytes means the client has finished sending. Half-closing hands that
                    // end on to the backend while replies can still flow back.
                    if (length == 0)
                    {
                        this.local_stop_signal = true;
                        LocalSocket.Shutdown(SocketShutdown.Receive);
                        RemoteSocket.Shutdown(SocketShutdown.Send);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                this.local_stop_signal = true;
                this.last_error = "local_listener Error message:" + e.Message;
            }
            // Whichever pump finishes second sees both flags set and closes both sockets; the
            // barrier lets each see the other's flag. Where the reply pump never started, this one
            // closes them.
            Thread.MemoryBarrier();
            if ((remote_stop_signal || thread_remote == null) && local_stop_signal)
            {
                LocalSocket.Close();
                if (RemoteSocket != null)
                {
                    RemoteSocket.Close();
                }
            }
        }

        public void remote_listener()
        {
            RemoteSocket.ReceiveTimeout = 120000;
            int length = 0;

            try
            {
                while (true)
                {
                    length = RemoteSocket.Receive(this.RemoteBuffer);
                    Interlocked.Add(ref global::端口映射.TotalOutBytes, length);
                    // Forwards exactly the bytes just read, so RemoteBuffer needs no copy.
                    LocalSocket.Send(this.RemoteBuffer, 0, length, SocketFlags.None);
                    if (length == 0)
                    {
                        this.remote_stop_signal = true;
                        // Mirrors the client side: the backend's end of data is passed to the
                        // client, and the client can still send.
                        LocalSocket.Shutdown(SocketShutdown.Send);
                        RemoteSocket.Shutdown(SocketShutdown.Receive);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                this.remote_stop_signal = true;
                this.last_error = "remote_listener Error message:" + e.Message;
            }
            Thread.MemoryBarrier();
            // Here the reply pump exists by definition, so only the two flags decide whether this
            // thread closes both sockets.
            if (remote_stop_signal && local_stop_signal)
            {
                LocalSocket.Close();
                RemoteSocket.Close();
            }
        }
    }
}
