/*
 * Exception carrying a message and, through the second constructor, the underlying error that
 * caused the failure.
 */
using System;

namespace ZALRIVO.CS.Core.Interfaces.Component
{
    public class ComponentStateChangeException : Exception
    {
        public ComponentStateChangeException(string msg)
            : base(msg)
        {
        }

        public ComponentStateChangeException(string msg, Exception inner)
            : base(msg, inner)
        {
        }
    }
}
