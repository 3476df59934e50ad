/*
 * Raised by HttpResponse on every state change, with the new state.
 */
namespace ZALRIVO.CS.Utils.Comm.HttpClient
{
    public delegate void ResponseStateChangedHandler(IHttpResponse sender, ResponseState state);
}
