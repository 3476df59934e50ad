/*
 * Adds no fields or behavior to Exception; each constructor passes its arguments unchanged to the
 * matching base constructor.
 */
using System;

namespace ZALRIVO.CS.WebFTPServer.Exceptions
{
    public class DeviceTemporarilyNotAvailableException: Exception
    {
        public DeviceTemporarilyNotAvailableException() :base() {}
        public DeviceTemporarilyNotAvailableException(string message) : base( message ) {} 
        public DeviceTemporarilyNotAvailableException(string message, Exception inner) : base(message, inner) {}
    }
}
