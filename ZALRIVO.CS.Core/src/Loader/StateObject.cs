using System.Net.Sockets;
using System.Text;

namespace ZALRIVO.CS.Core.Loader
{
	public class StateObject
	{
		/// <summary>
		/// Size of receive buffer.
		/// </summary>
		public const int BufferSize = 1024;
		/// <summary>
		/// Receive buffer.
		/// </summary>
		public byte[] buffer = new byte[BufferSize];
		/// <summary>
		/// Received data string.
		/// </summary>
		public StringBuilder sb = new StringBuilder();
		/// <summary>
		/// Client socket.
		/// </summary>
		public Socket workSocket = null;
	}
}
