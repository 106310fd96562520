/*
 * Printer request kinds, each carrying its one-letter protocol code in a Description attribute for
 * use when building requests.
 */
using System.ComponentModel;
using System.Resources;
namespace WelviVik.Core
{
    public enum PrinterRequestType
    {
        [Description("M")]
        MessageSelect,
        [Description("U")]
        UpdateUserField,
        [Description("E")]
        ErrorStatusRequest,
        [Description("G")]
        PrintingCount,
        [Description("R")]
        ResetPrintingCount
    }
} 
