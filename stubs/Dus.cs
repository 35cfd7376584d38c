// Stands in for the maker's Ixvera.Proglibs IPC library: the Dus helpers that the interface layer calls.
using System;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        /// <summary>
        /// Throws when the condition is false, so the caller sees the message.
        /// </summary>
        public static void Assert(Boolean condition, String message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Writes the message to standard error and ends the process.
        /// </summary>
        public static void Fatal(String message)
        {
            Console.Error.WriteLine("Fatal: " + message);
            Environment.Exit(1);
        }
    }
}
