namespace ZALRIVO.CS.WebConnect.Comm.Legacy
{
	// A PCD connection as the connection dispatcher holds it.
	public interface IPcdConnectionForConnectionDispatcher
	{
	}
}
