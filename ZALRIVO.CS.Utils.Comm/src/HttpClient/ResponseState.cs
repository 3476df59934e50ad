/*
 * The states of HttpResponse, in the order a response passes them; Done and Error are final.
 */
namespace ZALRIVO.CS.Utils.Comm.HttpClient
{
    public enum ResponseState
    {
        ReceivingStatusLine,
        ReceivedStatusLine,
        ReceivingHeader,
        ReceivingBody,
        ReceivingFooter,
        Done,
        Error,
    }
}
