/*
 * Wraps a raw printer reply; a reply starting with "$" counts as success, and Checksum is the
 * reply with leading "$" characters removed.
 */
using System;
using System.Net.Sockets;

namespace WelviVik.Core
{
    public class PrinterResponse
    {
        public string Raw { get; private set; }
        public bool Success { get; protected set; }

        public string Checksum
        {
            get
            {
                return Raw.TrimStart(new char[] { '$' });
            }
        }

        public override string ToString()
        {
            return Raw;
        }

        protected PrinterResponse() { }

        public static PrinterResponse ToResponse(string rawString)
        {
            PrinterResponse response = new PrinterResponse();
            response.Raw = rawString;
            // For example "$12" gives Success true and Checksum "12"; "E12" gives Success false.
            response.Success = rawString.StartsWith("$");
            return response;
        }
    }
}
