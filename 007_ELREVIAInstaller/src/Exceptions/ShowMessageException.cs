/*
 * Exception that carries only a message, handed unchanged to the base Exception.
 */
using System;

namespace ELREVIA.Installer.Exceptions
{
    public class ShowMessageException : Exception
    {
        public ShowMessageException(string message) : base(message)
        { }
    }
}
