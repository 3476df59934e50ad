using System.Collections.Generic;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMasterUtils.Interfaces
{
    /// <summary> For code quality and Test-Driven-Development purposes.
    /// Defines the client interface towards the SBus Master "Server".</summary>
    public interface ISBMasterClient_ConnectionIfc
    {
        /// <summary> Gets the Logger Object.</summary>
        LoggerProxy Logger { get; }

        /// <summary> Send a request to the Server.</summary>
        /// <param name="iISBMasterConnection"> The ISBMasterConnection.</param>
        /// <param name="iRequest"> The IRequest to send.</param>
        /// <returns> The IRequest response from the PCD.</returns>
        IRequest SendRequest(ISBMasterConnection iISBMasterConnection, IRequest iRequest);

        /// <summary> Send requests to the Server.</summary>
        /// <param name="iISBMasterConnection"> The ISBMasterConnection.</param>
        /// <param name="iRequests"> The List of IRequest to send.</param>
        /// <returns> The responses from the PCD.</returns>
        List<IRequest> SendRequests(ISBMasterConnection iISBMasterConnection, List<IRequest> iRequests);
    }


    /// <summary> For code quality and Test-Driven-Development purposes.
    /// Defines the server interface towards its associated SBus Master "Client".</summary>
    public interface ISBMasterClient_ServerIfc
    {
        /// <summary> Receives a received packet / a response from the PCD from the Server.</summary>
        /// <param name="iResponse"> The IRequest response from the PCD.</param>
        void ForwardResponse(IRequest iResponse);

        /// <summary> Close the session.</summary>
        void Close();
    }


    /// <summary> For code quality and Test-Driven-Development purposes.
    /// Defines the server interface towards multiple SBus Master.</summary>
    public interface ISBMasterServer
    {
        /// <summary> Register a client.</summary>
        /// <param name="iSBMasterClient">   The ISBMasterClient_ServerIfc.</param>
        void RegisterClient(ISBMasterClient_ServerIfc iSBMasterClient);

        /// <summary> Unregister the client.</summary>
        /// <param name="iSBMasterClient">   The ISBMasterClient_ServerIfc.</param>
        void UnregisterClient(ISBMasterClient_ServerIfc iSBMasterClient);

        /// <summary> Forward a request.</summary>
        /// <param name="iRequest">    The IRequest to forward.</param>
        /// <param name="iSBMasterClient">   The ISBMasterClient_ServerIfc.</param>
        void ForwardRequest(IRequest iRequest, ISBMasterClient_ServerIfc iSBMasterClient);
    }
}
