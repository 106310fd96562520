/*
 * Checks with xUnit how a PrinterRequest frames and checksums a command, and how
 * PrinterResponse.ToResponse judges a reply string.
 */
using WelviVik.Core;
using Xunit;

namespace WelviVik.Tests
{
    /// <summary>
    /// The request frame and checksum, and how a reply is read.
    /// </summary>
    public class ProtocolTests
    {
        [Fact]
        public void RequestFrameIsStxLetterDataEtx()
        {
            PrinterRequest request = new PrinterRequest(PrinterRequestType.UpdateUserField, "FIELD1\nline");

            // The data goes in unchanged, newline included, right after the type's letter and
            // between STX (0x02) and ETX (0x03).
            Assert.Equal("\u0002UFIELD1\nline\u0003", request.ToString());
        }

        /// <summary>
        /// The sum covers the letter and the data but not STX or ETX, and the hex is not
        /// zero-padded, so 0x105 gives "5", not "05".
        /// </summary>
        [Fact]
        public void ChecksumIsTheByteSumModulo256InHex()
        {
            // 'M' 77 + 'A' 65 + 'B' 66 + 'C' 67 = 275 = 0x113
            Assert.Equal("13", new PrinterRequest(PrinterRequestType.MessageSelect, "ABC").Checksum);
            // 'G' 71 + '_' 95 + '_' 95 = 261 = 0x105
            Assert.Equal("5", new PrinterRequest(PrinterRequestType.PrintingCount, "__").Checksum);
        }

        [Fact]
        public void ReplyStartingWithDollarIsSuccess()
        {
            Assert.True(PrinterResponse.ToResponse("$1F").Success);
            // A reply that does not start with a dollar, such as a lone question mark, is not a
            // success.
            Assert.False(PrinterResponse.ToResponse("?").Success);
        }
    }
}
