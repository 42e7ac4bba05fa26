/*
 * Contract with a single method that returns the hardware identifier as text.
 */
namespace WelbeTia.Services
{
    public interface IHardwareIdService
    {
        string GetHardwareId();
    }
}
