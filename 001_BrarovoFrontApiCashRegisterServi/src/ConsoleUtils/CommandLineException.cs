using System;

namespace Brarovo.Front.Api.CashRegisterServiceApp.ConsoleUtils
{
    /// <summary>
    /// Bad command line input. CommandLineArgs.TryParse prints the message and returns null.
    /// </summary>
    public sealed class CommandLineException : Exception
    {
        public CommandLineException(String message) : base(message)
        {
        }

        public CommandLineException(String message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
