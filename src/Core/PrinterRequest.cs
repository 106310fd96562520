/*
 * Builds printer command strings from a request type and a data payload. ToString wraps the type's
 * Description text and the data in STX and ETX characters; Checksum covers the same text without
 * framing.
 */
using System.Linq;
using System.Text;
using System.ComponentModel;

namespace WelviVik.Core
{
    public class PrinterRequest
    {
        private PrinterRequestType type;
        private string data;

        public PrinterRequest(PrinterRequestType type, string data = "")
        {
            this.type = type;
            this.data = data;
        }

        public override string ToString()
        {
            string STX = "" + ((char)0x02);
            string ETX = "" + ((char)0x03);
            return $"{STX}{type.ToDescriptionString()}{data}{ETX}";
        }

        public string Checksum
        {
            get
            {
                byte[] bytes = Encoding.ASCII.GetBytes($"{type.ToDescriptionString()}{data}");
                int sum = bytes.Select(b => (int)b).Sum();
                // Sum of the ASCII bytes modulo 256 as uppercase hex without padding: if
                // description plus data is "AB", 65 + 66 = 131 gives "83", and a sum of 10 gives
                // "A".
                return (sum % 256).ToString("X");
            }
        }

        
    }

    public static class PrinterRequestTypeExtension
    {
        public static string ToDescriptionString(this PrinterRequestType val)
        {
            DescriptionAttribute[] attributes = (DescriptionAttribute[])val.GetType().GetField(val.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            // Enum members without a Description attribute contribute an empty string to the
            // request.
            return attributes.Length > 0 ? attributes[0].Description : string.Empty;
        }
    }
}
