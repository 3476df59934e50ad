namespace ZALRIVO.CS.SBUtils
{
    //network utilities
    public class Networking
    {
        // returns the IP address for an address string or a host name
        public static System.Net.IPAddress GetIPAdress(string host)
        {
            try
            {
                return System.Net.IPAddress.Parse(host);
            }
            catch  {}


            // If it was not address notation, check if it a host name

            System.Net.IPHostEntry iphost = System.Net.Dns.GetHostEntry(host);
            System.Net.IPAddress[] resolvedHostAddresses = iphost.AddressList;

            return resolvedHostAddresses[0];
        }
    }
}
