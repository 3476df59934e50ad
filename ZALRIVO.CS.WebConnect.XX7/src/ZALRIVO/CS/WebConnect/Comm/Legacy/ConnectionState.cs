namespace ZALRIVO.CS.WebConnect.Comm.Legacy
{
	public enum ConnectionState
	{
		CreatedIConnectionPointContainer,
	}
}
