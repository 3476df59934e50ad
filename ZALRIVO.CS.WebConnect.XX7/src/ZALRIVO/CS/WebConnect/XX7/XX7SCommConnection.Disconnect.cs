namespace ZALRIVO.CS.WebConnect.XX7
{
	// The other half of XX7SCommConnection: what the first half calls and does not declare.
	public partial class XX7SCommConnection
	{
		// Closes this connection's link in the SCommXX7 server and lets the server go.
		public void Disconnect ()
		{
			scommXX7.Close (xx7conn);
			scommXX7 = null;
		}
	}
}
