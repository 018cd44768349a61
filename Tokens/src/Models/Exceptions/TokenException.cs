/*
 * Exception that carries only a message and adds no state of its own.
 */
using System;

namespace Tokens.Models.Exceptions
{
    public class TokenException : Exception
    {
        public TokenException(string message) : base(message) { }
    }
}
