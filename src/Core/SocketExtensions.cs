/*
 * Reports a socket as closed when a read poll is ready but no data is available, or polling
 * throws.
 */
using System.Net.Sockets;

namespace WelviVik.Core
{
    public static class SocketExtensions
    {
        public static bool IsConnected(this Socket socket)
        {
            try
            {
                return !(socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (SocketException) { return false; }
        }
    }
}
