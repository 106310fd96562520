/*
 * Callbacks that a PrinterViewModel uses to report its connection progress and status changes to
 * its owner.
 */
namespace WelviVik.Components
{
    public interface IPrinterViewModelCallback
    {
        void OnConnected(PrinterViewModel printer);
        void OnConnecting(PrinterViewModel printer);
        void OnDisconnect(PrinterViewModel printer);
        void OnStatusUpdate(PrinterViewModel printer);
    }
}
