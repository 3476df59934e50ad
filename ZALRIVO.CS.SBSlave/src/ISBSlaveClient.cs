using System;
using System.Collections.Generic;
using ZALRIVO.CS.SBSlave.Interfaces;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
	//############################################################
	//Interface provided by ISBSlaveClient to SBSlaveConnection
	public interface ISBSlaveClient_ConnectionIfc
	{
		LoggerProxy Logger { get; }

		/// <summary>
		/// Client saves its connections
		/// </summary>
		/// <param name="iISBSlaveConnection">connection interface</param>
		/// <param name="ipcdConn">PCD connection number</param>
		void RegisterConnection(ISBSlaveConnection iISBSlaveConnection, Int32 ipcdConn);

		/// <summary>
		/// Client removes the connection from the list
		/// </summary>
		/// <param name="iISBSlaveConnection">connection interface</param>
		/// <param name="ipcdConn">PCD connection number</param>
		void UnregisterConnection(ISBSlaveConnection iISBSlaveConnection, Int32 ipcdConn);

		/// <summary>
		/// Hand over the request to be forwarded to the target
		/// </summary>
		/// <param name="iISBSlaveConnection">connection interface</param>
		/// <param name="iRequest">SBus request</param>
		/// <returns>SBus Response</returns>
		IRequest SendRequest(ISBSlaveConnection iISBSlaveConnection, IRequest iRequest);

		List<IRequest> SendRequests(ISBSlaveConnection iISBSlaveConnection, List<IRequest> iRequests);

		/// <summary>
		/// Send SBusResponse
		/// </summary>
		/// <param name="iISBSlaveConnection">connection interface</param>
		/// <param name="iSBResponse">SBusResponse</param>
		void SendResponse(ISBSlaveConnection iISBSlaveConnection, IRequest iResponse);
	}
	//############################################################

	//############################################################
	//Interface provided by ISBSlaveClient to ServerIfc
	
	public interface ISBSlaveClient_ServerIfc
	{
		/// <summary>
		/// Forwards a broadcast request
		/// </summary>
		/// <param name="iReqResp">request/response</param>
		void ForwardReqResp(IRequest iReqResp);

		/// <summary>
		/// Shutdown the Client
		/// </summary>
		void Close();
	}
	//############################################################
}
