using System;
using ZALRIVO.CS.SBSlave;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave_PluginUtil.Interfaces
{
	/// <summary>Callback from protocol for a received SBus request.</summary>
	/// <param name="iRequest">Received SBus request.</param>
	/// <param name="iProtocolData">Additional protocol specific data only needed by the server.</param>
	public delegate void DOnReceive(IRequest iRequest, object iProtocolData);

	/// <summary>
	/// Protocol specific methods.
	/// </summary>
	public interface IProtocolAdapter
	{
		/// <summary>Open the port.</summary>
		/// <param name="iIConnectionSettings">The port configuration.</param>
		void OpenProtocoll(IConnectionSettings iIConnectionSettings);

		/// <summary>Close the port.</summary>
		/// <param name="iIConnectionSettings">The port configuration.</param>
		void CloseProtocol(IConnectionSettings iIConnectionSettings);

		/// <summary>Send the response to the requester.</summary>
		/// <param name="iResponse">The response from the peer SBus client.</param>
		/// <param name="iProtocolData">The received protocol date.</param>
		void SendResponse(IRequest iResponse, object iProtocolData);

		/// <summary>Receive callback should be installed..</summary>
		/// <param name="iOnReceive">Callback.</param>
		void StartReceive(DOnReceive iOnReceive);

		/// <summary>Stop receiving SBus requests.</summary>
		void StopReceiver();

		/// <summary>Receiver start, ret TRUE, else FALSE</summary>
		bool isReceiving { get; }

		/// <summary>Unload receiver.</summary>
		void Unload();

		/// <summary>
		/// This function requests from the protocol the supported serial ports and displays these
		/// ports additionally in or configuration dialog. 
		/// If there are not any ports like e.g. Ethernet adapters, there is the possibility 
		/// to define these ports separately but it is requested that upcoming upgrade takes this ports 
		/// over the these protocol function. 
		/// </summary>
		/// <param name="oPorts">Array of supported ports</param>
		/// <param name="oPortNames">Array of the resulting port names.</param>
		/// <exception cref="System.NotImplementedException">If documented protocols are not supported.</exception>
		void GetPluginPorts(out int[] oPorts, out string[] oPortNames);
	}
}
