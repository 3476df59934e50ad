/*
 * Holds the plugin, the connection settings and the server-side client of one open connection,
 * together with a PcdConn id that can be set after construction.
 */
using ZALRIVO.CS.SBSlave.Interfaces;

namespace ZALRIVO.CS.SBSlave
{
	/// <summary>
	/// Holds the plugin, the settings and the client of an open PCD connection.
	/// </summary>
	public class PcdConnection
	{
		/// <summary>
		/// All three references are stored as given; none are checked for null.
		/// </summary>
		public PcdConnection(ICommPlugin pcdPlugin, ConnectionSettings pcdopendata,ISBSlaveClient_ServerIfc sbSlaveClient)
		{
			m_plugin   = pcdPlugin;
			m_pcdopendata   = pcdopendata;
			m_sbSlaveClient = sbSlaveClient;
		}
		#region Accessor properties
		/// <summary>
		/// Gets the plugin.
		/// </summary>
		/// <value>The plugin.</value>
		public ICommPlugin Plugin
		{
			get{return m_plugin;}
		}

		/// <summary>
		/// Gets the data of the open connection
		/// </summary>
		/// <value>The pcdopendata.</value>
		public ConnectionSettings Pcdopendata
		{
			get{return m_pcdopendata;}
		}

		/// <summary>
		/// Gets the SBSlaveStubClient object.
		/// </summary>
		/// <value>The SB slave client.</value>
		public ISBSlaveClient_ServerIfc SBSlaveClient
		{
			get{return m_sbSlaveClient;}
		}

		/// <summary>
		/// Gets or sets the pcd conn.
		/// </summary>
		/// <value>The pcd conn.</value>
		public int PcdConn
		{
			get{return m_PcdConn;}
			set{m_PcdConn = value;}
		}
		#endregion
		#region private data
		private ICommPlugin  m_plugin;
		private ConnectionSettings       m_pcdopendata;
		private ISBSlaveClient_ServerIfc m_sbSlaveClient;
		/// <summary>
		/// Stays 0 until a value is assigned through PcdConn.
		/// </summary>
		private int             m_PcdConn = 0;
		#endregion

	}
}
