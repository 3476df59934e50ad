/*
 * Declares the contracts for S-Bus traffic. A transaction pairs an answer request with a
 * ManualResetEvent that can be waited on. A request carries raw data, addressing, flags, a
 * command, a transaction id and a serializable source.
 */
using System;
using System.Threading;

namespace ZALRIVO.CS.SBUtils
{
    public interface ITransaction
    {
        IRequest Answer { get; set; }
        ManualResetEvent Event { get; }
    }

    public interface IRequest
    {
        byte[] Data { get; set; }
        int RxCount { get; set; }
        int SBusAddress { get; set; }
        RequestFlags Flags { get; set; }
        RequestType Command { get; set; }
        /// <summary>
        /// Size and DataSize are read-only, so implementations must derive them rather than accept
        /// them from callers.
        /// </summary>
        int Size { get; }
        int DataSize { get; }
        int PcdConn { get; set; }
        int TransacionID { get; set; }
        IRequestSource Source { get; set; }

        byte[] ToByteArray();
        string ToString();
    }

    public interface IRequestSource : ISerializeable
    {
        byte GetUniqueSourceTypeId { get; }
    }
}
