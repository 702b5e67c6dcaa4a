using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WindowsFormsApplication5;

static class 端口映射
{
    public static int Port;
    // host name as the client sends it in its Host line -> ip[:port] of its backend
    public static NameValueCollection maps = new NameValueCollection();
    public static long TotalInBytes = 0;
    public static long TotalOutBytes = 0;

    // 参数: PORT HOST=IP[:PORT] ...
    public static void Main(String[] args)
    {
        Port = Convert.ToInt32(args[0]);
        for (int i = 1; i < args.Length; i++)
        {
            String[] strtmp = args[i].Split(new String[] { "=" }, 2, StringSplitOptions.None);
            maps[strtmp[0]] = strtmp[1];
        }

        Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Any, Port));
        listener.Listen(100);
        while (true)
        {
            PortMap map = new PortMap(listener.Accept());
            // each connection gets its own thread; one line when it ends
            Thread thread_local = new Thread(() =>
            {
                map.local_listener();
                Console.WriteLine("last_error: " + map.last_error + " TotalInBytes: " + TotalInBytes + " TotalOutBytes: " + TotalOutBytes);
            });
            thread_local.IsBackground = true;
            thread_local.Start();
        }
    }
}
