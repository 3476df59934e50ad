namespace ZALRIVO.CS.WebConnect.XX7
{
	// A PCD connection through XX7 frames.
	public interface IXX7PcdConnection
	{
	}
}
