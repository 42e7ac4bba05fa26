using System.Collections.Concurrent;

namespace WelbeTia.Services
{
    public interface IArpService
    {
        string? TryGetMac(string ipAddress);
    }

    public interface IOuiVendorService
    {
        string? TryGetVendorByMac(string macAddress);
    }
}
