using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
	public interface IConnectionSettings
	{
		void InitTcpIp(string aIpAddress, int aTcpPort, int[] aStations);
        void InitFdl(string aIpAddress, int aTcpPort, int aFdlStation, int[] aSBusStations);
		void InitSerial(int aSerialPort, BaudRates aBaudRate, int[] aStations);
		
		/// <summary>
		/// Read access to station numbers (e.g. for chains).
		/// Set access: call InitXXX function to assign station numbers.
		/// </summary>
		int[] SBusStations { get; }
		PCDPort Port { get; }

		// Serial
		int Device { get; set; }
		int NoResponseTimeout { get; set; }

		// TCP
		string IpAddress { get; }
		ushort TcpPort { get; }
		int SourceSap { get; set; }
		int DestSap { get; set; }
		int BroadDestSap { get; set; }

		int FdlStation { get; }

		int SerialPort { get; }
		BaudRates BaudRate { get; }

		// FDL specific
		int TnDelay { get; set; }
		int TsDelay { get; set; }
	}
}
