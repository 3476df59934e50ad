/*
 * Base for clients that live in the driver's process. Construction registers the client with the
 * ISBSlaveServer and Close unregisters it. Subclasses decide in ForwardReqResp what to do with
 * each response handed to them directly.
 */
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
    /// <summary>
    /// Abstract client for calls in the same process-space as the driver, so the server can use delegates
    /// for forwarding the data from EventWaiters, instead of serializing/de-serializing it.
    /// </summary>
    public abstract class SBSlaveAbstractLocalClient : ISBSlaveClient_ServerIfc
    {
        #region members
        protected ISBSlaveServer m_ISBSlaveServer;
        #endregion /fields

        #region construction
        protected SBSlaveAbstractLocalClient(ISBSlaveServer iISBSlaveServer)
        {
            m_ISBSlaveServer = iISBSlaveServer;
            // server does not keep track of connections for local clients
            m_ISBSlaveServer.RegisterClient(this);
        }
        #endregion /construction

        #region ISBSlaveClient_ServerIfc implementation
        /// <summary>
        /// Forward response from EventWaiter connected to socket
        /// </summary>
        /// <param name="iResponse"></param>
        public abstract void ForwardReqResp(IRequest iResponse);

        /// <summary>
        /// Close the clients interface
        /// </summary>
        public virtual void Close()
        {
            // Subclasses that override Close must call this base version, or UnregisterClient is
            // never called for them.
            m_ISBSlaveServer.UnregisterClient(this);
        }
        #endregion /ISBSlaveClient_ServerIfc implementation
    }
}
