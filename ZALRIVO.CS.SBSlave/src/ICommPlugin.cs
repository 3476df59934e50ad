using System;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
	public interface ICommPlugin
	{
		/// <summary>
		/// Opens SBus port
		/// </summary>
		/// <param name="aIConnectionSettings"></param>
		void OpenPort(IConnectionSettings aIConnectionSettings);

		/// <summary>
		/// Closes SBus port
		/// </summary>
		/// <param name="aIConnectionSettings"></param>
		void ClosePort(IConnectionSettings aIConnectionSettings);

		/// <summary>
		/// Gets the Name of the protocol plugin assigned to this instance of the plugin
		/// </summary>
		string Name { get; }

		ICommPluginHost PluginHost { get; set; }

		/// <summary>
		/// Gets the ID of the protocol plugin assigned to this instance of the plugin
		/// </summary>
		int ID { get; }

		/// <summary>
		/// Sends a message over the SBus
		/// </summary>
		/// <param name="aIResponse"></param>
		void PostTelegram(IRequest aIResponse);

		/// <summary>
		/// This function is called by the SBus logic if the plugin has to be unloaded from memory
		/// </summary>
		void Unload();

		/// <summary>
		/// get available ports
		/// </summary>
		/// <param name="oPorts"></param>
		void GetPluginPorts(out int[] oPorts, out String[] oPortNames);
	}
}
