// Stand-in for a networked coder (an industrial printer), which is not here: it listens on
// 127.0.0.1 and answers the frames that WelviVik.Core.Printer sends, keeping the selected message,
// the user fields and a print count. Start it with: dotnet run --project stubs/PrinterStub -- [port]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrinterStub
{
    /// <summary>
    /// Serves several connections; each frame, STX, a command letter, data, ETX, gets one reply.
    /// Every user field update prints one item.
    /// </summary>
    public class StubPrinter
    {
        private readonly TcpListener listener;
        private readonly ConcurrentDictionary<TcpClient, bool> clients = new ConcurrentDictionary<TcpClient, bool>();
        private readonly object locker = new object();
        private int count;

        public string Message { get; private set; }
        public ConcurrentDictionary<string, string> Fields { get; } = new ConcurrentDictionary<string, string>();
        public int Count
        {
            get { lock (locker) { return count; } }
        }
        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public StubPrinter(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static void Main(string[] args)
        {
            StubPrinter printer = new StubPrinter(args.Length > 0 ? int.Parse(args[0]) : 9100);
            printer.Start();
            Console.WriteLine($"Printer stand-in listening on 127.0.0.1:{printer.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    clients[client] = true;
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        /// <summary>
        /// Closes every open connection and goes on listening.
        /// </summary>
        public void DropConnections()
        {
            foreach (TcpClient client in clients.Keys)
            {
                client.Close();
            }
        }

        public void Stop()
        {
            listener.Stop();
            DropConnections();
        }

        private void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            StringBuilder frame = new StringBuilder();
            byte[] buffer = new byte[4096];
            try
            {
                int length;
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    foreach (char c in Encoding.ASCII.GetString(buffer, 0, length))
                    {
                        if (c == '\u0002')
                        {
                            frame.Clear();
                        }
                        else if (c == '\u0003')
                        {
                            byte[] reply = Encoding.ASCII.GetBytes(Answer(frame.ToString()));
                            stream.Write(reply, 0, reply.Length);
                            frame.Clear();
                        }
                        else
                        {
                            frame.Append(c);
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                clients.TryRemove(client, out _);
                client.Close();
            }
        }

        private string Answer(string frame)
        {
            string data = frame.Length > 0 ? frame.Substring(1) : string.Empty;
            switch (frame.Length > 0 ? frame[0] : '\0')
            {
                case 'M':
                    Message = data;
                    return "$";
                case 'U':
                    string[] parts = data.Split('\n', 2);
                    if (parts.Length < 2)
                    {
                        return "?";
                    }
                    lock (locker)
                    {
                        Fields[parts[0]] = parts[1];
                        count++;
                        Console.WriteLine($"Printed: message {Message}, field {parts[0]} = {parts[1]} (count {count})");
                    }
                    return "$";
                case 'G':
                    return "\u0002" + Count + "\u0003";
                case 'R':
                    lock (locker)
                    {
                        count = 0;
                    }
                    return "$";
                default:
                    return "?";
            }
        }
    }
}
