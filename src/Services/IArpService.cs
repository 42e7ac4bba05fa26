namespace WelbeTia.Services
{
    public interface IArpService
    {
        /// <summary>
        /// Null means no MAC address was found for the given IP address.
        /// </summary>
        string? TryGetMac(string ipAddress);
    }
}
