/*
 * Empty sealed class with only a parameterless constructor and no state.
 */
namespace WelviVik.Core
{
    public sealed class PrinterStatus
    {
        public PrinterStatus()
        {

        }
    }
}
