using System;
using System.Net.Sockets;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.Core.Logger
{
    /// <summary>
    /// This exception is thrown whenever an <see cref="ILogSink"/> gets an error while processing a log
    /// message. The <see cref="Logger"/> will then automatically decativate the related log sink to
    /// avoid further exceptions.
    /// </summary>
    public class SinkProcessingException : Exception
    {
        public SinkProcessingException(string msg) : base(msg)
        {}
    }
}
