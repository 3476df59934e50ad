namespace ZALRIVO.CS.SBMasterUtils.Interfaces
{
    /// <summary> Parts of an ISBMasterClient/ISBMasterConnection which are exposed to other objects. </summary>
    public interface ISBMasterConnection
    {
        /// <summary> Gets the SBus Master Client interface. Use this to send requests and receive responses.</summary>
        ISBMasterClient_ConnectionIfc SBMasterClient { get; }

        /// <summary> Gets the PCD connection index for the Plugin to correlate a Request/Response to the corresponding connection.</summary>
        int PcdConn { get; }

        /// <summary> Gets the number of milliseconds to wait for a transaction to finish.</summary>
        int TransactionTimeout { get; }
    }
}
