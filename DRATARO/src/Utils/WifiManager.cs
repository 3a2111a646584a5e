/*
 * Lists the Wi-Fi networks in range for the settings windows' Wi-Fi box. ScanSSID asks Windows'
 * WLAN service through "netsh wlan show networks" and hands the networks, in the order Windows
 * lists them, to callback. A machine without netsh or a WLAN service throws from ScanSSID.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace DRATARO.Utils
{
    public class WIFISSID
    {
        public string SSID;
    }

    public class WifiManager
    {
        public event ScanCallback callback;

        public void ScanSSID()
        {
            var start = new ProcessStartInfo("netsh", "wlan show networks")
            {
                UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true
            };
            string output;
            using (var netsh = Process.Start(start))
            {
                output = netsh.StandardOutput.ReadToEnd();
                netsh.WaitForExit();
            }
            var ssids = new List<WIFISSID>();
            // Lines such as "SSID 1 : Office"; a hidden network has an empty name.
            foreach (Match line in Regex.Matches(output, @"^\s*SSID \d+\s*:\s?(.*?)\s*$", RegexOptions.Multiline))
            {
                ssids.Add(new WIFISSID { SSID = line.Groups[1].Value });
            }
            callback?.Invoke(ssids);
        }
    }
}
