/*
 * The response as the handlers of its StateChanged event see it.
 */
namespace ZALRIVO.CS.Utils.Comm.HttpClient
{
    public interface IHttpResponse
    {
        ResponseState State { get; }
    }
}
