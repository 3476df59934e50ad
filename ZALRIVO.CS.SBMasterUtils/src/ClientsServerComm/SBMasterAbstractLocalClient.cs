/*
 * Base for in-process clients that register themselves with an ISBMasterServer when built and
 * unregister on Close, while subclasses supply ForwardResponse.
 */
namespace ZALRIVO.CS.SBMasterUtils.ClientsServerComm
{
    using ZALRIVO.CS.SBMasterUtils.Interfaces;
    using ZALRIVO.CS.SBUtils;

    public abstract class SBMasterAbstractLocalClient
        : ISBMasterClient_ServerIfc
    {
        public abstract void ForwardResponse(IRequest iResponse);

        protected ISBMasterServer m_ISBMasterServer;

        /// <summary>
        /// Initializes a new instance of the <see cref="SBMasterAbstractLocalClient"/> class.
        /// </summary>
        protected SBMasterAbstractLocalClient(ISBMasterServer iISBMasterServer)
        {
            this.m_ISBMasterServer = iISBMasterServer;
            // Registration happens inside the base constructor, so the server receives the object
            // before any derived constructor body has run.
            this.m_ISBMasterServer.RegisterClient(this);
        }

        public virtual void Close()
        {
            this.m_ISBMasterServer.UnregisterClient(this);
        }
    }
}
