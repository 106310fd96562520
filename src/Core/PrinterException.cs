/*
 * Exception type that carries a message and a wrapped inner exception.
 */
using System;

namespace WelviVik.Core
{
    public class PrinterException : Exception
    {
        public PrinterException(string message, Exception exception) : base(message, exception)
        {

        }
    }
}
