/*
 * Supplies a fixed catalogue of vendor HTTP commands: GetCommandsForVendor checks the vendor name
 * and streams the entries built by GetInstarCommands only for INSTAR. Each entry is a GET request
 * whose path and query hold brace-delimited placeholders such as {username} and {password}.
 * Nothing here fills them in, so callers receive raw templates. Both methods are iterators, so no
 * command is built until the result is enumerated, and each enumeration builds fresh objects.
 */
using System;
using System.Collections.Generic;
using WelbeTia.Models;

namespace WelbeTia.Services
{
    public sealed class VendorCommandService : IVendorCommandService
    {
        /// <summary>
        /// Because this is an iterator, the checks below run only when enumeration starts, not at
        /// the call itself.
        /// </summary>
        public IEnumerable<VendorCommand> GetCommandsForVendor(string vendorName)
        {
            // A null, empty or whitespace name yields an empty sequence instead of throwing.
            if (string.IsNullOrWhiteSpace(vendorName))
                yield break;

            // Only INSTAR has a CGI command set; every other vendor gets an empty list.
            if (!vendorName.Equals("INSTAR", StringComparison.OrdinalIgnoreCase))
                yield break;

            // Reached for "INSTAR" in any letter case, but a name with surrounding spaces such as
            // " INSTAR" yields nothing, because the name is never trimmed.
            foreach (var c in GetInstarCommands())
                yield return c;
        }

        /// <summary>
        /// Yields eight commands as get/set pairs, one pair for each setting group, all sent as GET
        /// with credentials in the query string.
        /// </summary>
        static IEnumerable<VendorCommand> GetInstarCommands()
        {
            yield return new VendorCommand
            {
                Vendor = "INSTAR",
                Name = "getmotorattr",
                HttpMethod = "GET",
                PathAndQueryTemplate = "/param.cgi?cmd=getmotorattr&-usr={username}&-pwd={password}",
                Description = "Get Pan&Tilt settings (panspeed, tiltspeed, scans, movehome, ptzalarmmask, selfdet, alarmpresetindex, initpresetindex)"
            };

            // The template carries all nine motor placeholders, so a filled request sends every
            // attribute at once, not only the one being changed.
            yield return new VendorCommand
            {
                Vendor = "INSTAR",
                Name = "setmotorattr",
                HttpMethod = "GET",
                PathAndQueryTemplate = "/param.cgi?cmd=setmotorattr&-panspeed={panspeed}&-tiltspeed={tiltspeed}&-panscan={panscan}&-tiltscan={tiltscan}&-movehome={movehome}&-ptzalarmmask={ptzalarmmask}&-selfdet={selfdet}&-alarmpresetindex={alarmpresetindex}&-initpresetindex={initpresetindex}&-usr={username}&-pwd={password}",
                Description = "Set Pan&Tilt attributes"
            };

            // Name adds a _preset suffix to the cgi cmd to record the fixed -aname=preset
            // argument.
            yield return new VendorCommand
            {
                Vendor = "INSTAR",
                Name = "getmdalarm_preset",
                HttpMethod = "GET",
                PathAndQueryTemplate = "/param.cgi?cmd=getmdalarm&-aname=preset&-usr={username}&-pwd={password}",
                Description = "Get state of Alarm Position trigger (md_preset_switch)"
            };

            yield return new VendorCommand
            {
                Vendor = "INSTAR",
                Name = "setmdalarm_preset",
                HttpMethod = "GET",
                PathAndQueryTemplate = "/param.cgi?cmd=setmdalarm&-aname=preset&-switch={onoff}&-usr={username}&-pwd={password}",
                Description = "Enable/disable Alarm Position trigger"
            };

            yield return new VendorCommand
            {
                Vendor = "INSTAR",
                Name = "gettimerpreset",
                HttpMethod = "GET",
                PathAndQueryTemplate = "/param.cgi?cmd=gettimerpreset&-usr={username}&-pwd={password}",
                Description = "Get Park Position parameters (timerpreset_enable, index, interval)"
            };

            // The placeholder names ({enable}, {index}, {seconds}) differ from the timerpreset_*
            // query keys they fill.
            yield return new VendorCommand
            {
                Vendor = "INSTAR",
                Name = "settimerpreset",
                HttpMethod = "GET",
                PathAndQueryTemplate = "/param.cgi?cmd=settimerpreset&-timerpreset_enable={enable}&-timerpreset_index={index}&-timerpreset_interval={seconds}&-usr={username}&-pwd={password}",
                Description = "Set Park Position parameters"
            };

            // Index 46 is fixed in both this template and its set partner; only {value} varies.
            yield return new VendorCommand
            {
                Vendor = "INSTAR",
                Name = "get_instar_admin_46",
                HttpMethod = "GET",
                PathAndQueryTemplate = "/param.cgi?cmd=get_instar_admin&-index=46&-usr={username}&-pwd={password}",
                Description = "Get One-Step Pan&Tilt control flag"
            };

            yield return new VendorCommand
            {
                Vendor = "INSTAR",
                Name = "set_instar_admin_46",
                HttpMethod = "GET",
                PathAndQueryTemplate = "/param.cgi?cmd=set_instar_admin&-index=46&-value={value}&-usr={username}&-pwd={password}",
                Description = "Set One-Step Pan&Tilt control flag"
            };
        }
    }
}
