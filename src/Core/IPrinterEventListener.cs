/*
 * Callbacks a Printer raises when connecting, connected or disconnected.
 */
namespace WelviVik.Core
{
    public interface IPrinterEventListener
    {
        void OnConnecting(Printer printer);
        void OnConnected(Printer printer);
        void OnDisconnected(Printer printer);
    }
} 
