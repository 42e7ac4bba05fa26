using System;
using System.Runtime.InteropServices;

namespace WelbeTia.Services
{
    public sealed class ArpService : IArpService
    {
        public string? TryGetMac(string ipAddress)
        {
            try
            {
                if (!System.Net.IPAddress.TryParse(ipAddress, out var ip))
                    return null;

                // Convert the IP address to a 32-bit integer for the SendARP call
                int ipInt = BitConverter.ToInt32(ip.GetAddressBytes(), 0);

                // A MAC is 6 bytes. macSize goes in as the buffer length and comes back as the
                // number of bytes SendARP wrote.
                byte[] macBytes = new byte[6];
                int macSize = macBytes.Length;

                int result = SendARP(ipInt, 0, macBytes, ref macSize);
                // A non-zero result is an error code. Every failure, thrown or returned, gives
                // null to the caller.
                if (result != 0 || macSize <= 0)
                    return null;

                // Format bytes as colon-separated hex
                string mac = BitConverter.ToString(macBytes, 0, macSize);
                // BitConverter yields "00-1A-2B-3C-4D-5E", which becomes "00:1A:2B:3C:4D:5E".
                return mac.Replace("-", ":");
            }
            catch
            {
                return null;
            }
        }

        // Inline Windows API declaration so no external package is required
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(int destIp, int srcIp, byte[] macAddr, ref int phyAddrLen);
    }
}
