/*
 * Contract that lists the VendorCommand entries available for a given vendor name.
 */
using System.Collections.Generic;
using System.Text.Json;
using WelbeTia.Models;

namespace WelbeTia.Services
{
    public interface IVendorCommandService
    {
        IEnumerable<VendorCommand> GetCommandsForVendor(string vendorName);
    }
}
