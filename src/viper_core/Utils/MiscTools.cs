using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace AlbeRo.Viper.Utils
{
    /// <summary>
    ///  Network helpers of viper_core.
    /// </summary>
    public static class MiscTools
    {
        /// <summary>
        ///  Returns this machine's IPv4 address: the first one that its own host name resolves to.
        /// </summary>
        public static string LocalIPAddress()
        {
            // First throws when the host name resolves to no IPv4 address.
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
        }

        /// <summary>
        ///  Returns the IPv4 address of this machine's network interface whose subnet holds ipAddress,
        ///  that is the address at which that host reaches this machine; LocalIPAddress() when none does.
        /// </summary>
        public static string GetLocalIPAddressMatching(string ipAddress)
        {
            // ipAddress must be a literal address; a host name makes IPAddress.Parse throw.
            byte[] remote = IPAddress.Parse(ipAddress).GetAddressBytes();
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var unicast in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses with a mask can be compared byte by byte with the
                    // four-byte test below.
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null)
                        continue;

                    byte[] local = unicast.Address.GetAddressBytes();
                    byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                    if (Enumerable.Range(0, 4).All(i => (local[i] & mask[i]) == (remote[i] & mask[i])))
                        return unicast.Address.ToString();
                }
            }

            return LocalIPAddress();
        }
    }
}
