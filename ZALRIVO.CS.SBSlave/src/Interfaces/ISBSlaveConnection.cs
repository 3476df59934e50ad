using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave.Interfaces 
{
    /**
     * @summary <c>Provides functionalities and information needed by SBM Slave units.</c>
     * @remarks <p>
     *      Interface designed to provide useful information to SBSlave derivative classes.
     */

    public interface ISBSlaveConnection
    {
        /**
         * @summary Returns the reference ISBSlaveClient_ConnectionIfc interface.
         * @remarks Use this referenced interface to access responses received from SBSlave requests.
         * @return  ISBSlaveClient_ConnectionIfc the SBSlave client
        **/
        ISBSlaveClient_ConnectionIfc SBSlaveClient { get;}

        int PcdConn { get; }
        
        int TransactionTimeout { get; }

        /**
         * @summary Forwards/Routes the supplied request to the appropriate slave.
         * @param   IRequest iRequest    the request to forward.
        **/
        void ForwardRequest(IRequest iRequest);
    }
}
