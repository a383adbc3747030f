/*
 * Plain exception type that carries only a message.
 */
using System;

namespace Norvilin.Robobase.Component
{
    public class RegisterComponentManagerException : Exception
    {
        public RegisterComponentManagerException(string message) : base(message)
        {
        }
    }
}
