/*
 * Looks up a vendor name from a MAC address and may return null.
 */
namespace WelbeTia.Services
{
    public interface IOuiVendorService
    {
        string? TryGetVendorByMac(string macAddress);
    }
}
