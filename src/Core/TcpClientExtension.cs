/*
 * Extension methods that send and receive ASCII text over a TcpClient and log each transfer as hex
 * bytes and as text. Both throw SocketException when the socket's IsConnected check fails.
 */
using NLog;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace WelviVik.Core
{
    public static class TcpClientExtension
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static void Write(this TcpClient client, string content)
        {
            if (!client.Client.IsConnected())
                throw new SocketException();
            
            NetworkStream ns = client.GetStream();
            if (ns.CanWrite)
            {
                byte[] dataBytes = Encoding.ASCII.GetBytes(content);
                // The bytes are logged as hex pairs followed by a space each, so "AB" shows as "41
                // 42 ".
                logger.Debug($"[{client.Client.RemoteEndPoint}] >>> {string.Join("", BitConverter.ToString(dataBytes).Split('-').Select(s => s + " ").ToArray())}\t({content})");
                // Nothing is written if the stream cannot write.
                ns.Write(dataBytes, 0, dataBytes.Length);
            }
        }

        public static string Read(this TcpClient client)
        {
            if (!client.Client.IsConnected())
                throw new SocketException();

            NetworkStream ns = client.GetStream();
            if (ns.CanRead)
            {
                byte[] data = new byte[client.ReceiveBufferSize];
                // A single Read returns whatever has arrived, up to the buffer size. A reply may
                // therefore come in pieces or merged with the next one, and a closed peer yields
                // an empty string.
                int length = ns.Read(data, 0, client.ReceiveBufferSize);
                string s = Encoding.ASCII.GetString(data.Take(length).ToArray());
                logger.Debug($"[{client.Client.RemoteEndPoint}] <<< {string.Join("", BitConverter.ToString(data.Take(length).ToArray()).Split('-').Select(s1 => s1 + " ").ToArray())}\t({s})");
                return s;
            }
            return string.Empty;
        }
    }
}
