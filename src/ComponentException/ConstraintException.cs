/*
 * Exception type that carries only a message, passed to the base Exception.
 */
using System;

namespace Norvilin.Robobase.ComponentException
{
    public class ConstraintException : Exception
    {
        public ConstraintException(string message) : base(message)
        {
        }
    }
}
