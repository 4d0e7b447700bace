/*
 * Resolves the local machine's host name through DNS and returns the resolved addresses as text,
 * either all of them or only the first one.
 */
using System.Net;


namespace LanriZo
{
    public class HostInfo
    {
        public static string[] GetHostIP()
        {
            IPHostEntry ipHost = Dns.GetHostByName(Dns.GetHostName());

            IPAddress[] ipAddressArray = ipHost.AddressList;
            // The result holds one string per resolved address, in the order the resolver returned
            // them.
            string[] IP = new string[ipAddressArray.Length];

            for (int i = 0; i < ipAddressArray.Length; i++)
            {
                IP[i] = ipAddressArray[i].ToString();
            }
            return (IP);
        }

        public static string HostIp()
        {
            IPHostEntry ipHost = Dns.GetHostByName(Dns.GetHostName());
            IPAddress[] ipAddressArray = ipHost.AddressList;
            // Only the first entry is returned; an empty address list would make this index throw.
            return (ipAddressArray[0].ToString());
        }

        public static string HostName()
        {
            return (Dns.GetHostName());
        }
    }
}
