/*
 * Lists locally attached USB devices by querying WMI's Win32_PnPEntity on a thread-pool task,
 * keeping only entries whose PNP device ID carries a VID and PID. Each match becomes a UsbDevice
 * with a lower-case vid:pid hardware ID, after duplicates and hubs or controllers are dropped and
 * the manufacturer is cleaned. The list is returned sorted by display name.
 */
using System.Management;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace PelnoDex.App.Services;

/// <summary>
/// Enumerador WMI para Windows. Lista dispositivos USB "reais" (VID:PID conocido)
/// filtrando el ruido (root hubs, host controllers, hubs internos).
/// </summary>
[SupportedOSPlatform("windows")]
public class WmiUsbDeviceEnumerator : IUsbDeviceEnumerator
{
    private static readonly string[] HubServices = { "usbhub", "usbhub3", "usbccgp", "usbxhci", "usbehci", "usbohci", "usbuhci", "usbroot" };
    private static readonly Regex VidPidRegex = new(@"USB\\VID_(?<vid>[0-9A-F]{4})&PID_(?<pid>[0-9A-F]{4})", RegexOptions.IgnoreCase);

    public Task<IReadOnlyList<UsbDevice>> ListLocalAsync(CancellationToken ct = default) => Task.Run<IReadOnlyList<UsbDevice>>(() => {
        var list = new List<UsbDevice>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var s = new ManagementObjectSearcher(
            "SELECT Name, Manufacturer, Service, PNPDeviceID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\\\VID_%'");
        using var found = s.Get();
        foreach (ManagementObject o in found) {
            using var item = o;
            // Cancellation is checked per row, because the token given to Task.Run only prevents a
            // task that has not started yet.
            ct.ThrowIfCancellationRequested();
            var pnp = o["PNPDeviceID"] as string ?? "";
            var m = VidPidRegex.Match(pnp);
            if (!m.Success) continue;
            // For example, USB\VID_046D&PID_C52B\... yields 046d:c52b.
            var hw = (m.Groups["vid"].Value + ":" + m.Groups["pid"].Value).ToLowerInvariant();
            var desc = o["Name"] as string ?? "USB device";
            var man  = o["Manufacturer"] as string;
            var svc  = o["Service"] as string;
            var key = hw + "|" + desc;
            // Duplicates are keyed on hardware ID plus name, so the same vid:pid under a different
            // name is kept as a separate device.
            if (!seen.Add(key)) continue;
            if (IsNoise(desc, man, svc)) continue;
            list.Add(new UsbDevice { HardwareId = hw, Description = desc, Manufacturer = NormalizeManufacturer(man) });
        }
        return list.OrderBy(d => d.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }, ct);

    private static bool IsNoise(string name, string? manufacturer, string? service) {
        // Filtrado por servicio (root hubs y controllers)
        if (!string.IsNullOrEmpty(service)) {
            var s = service.ToLowerInvariant();
            // Exact match after lower-casing, so a service name that merely contains a hub service
            // name is not filtered here.
            if (HubServices.Any(h => s == h)) return true;
        }
        // Filtrado por nombre (hubs internos y controllers)
        var l = name.ToLowerInvariant();
        return l.Contains("root hub")
            || l.Contains("host controller")
            || l.Contains("usb hub")
            || l.Contains("concentrador")
            || l.Contains("controladora")
            || l.Contains("composite device")
            || l.Contains("dispositivo composto");
    }

    private static string? NormalizeManufacturer(string? m) {
        if (string.IsNullOrWhiteSpace(m)) return null;
        // A name starting with a parenthesis or equal to Microsoft yields null, so no manufacturer
        // is shown for it.
        if (m.StartsWith("(") || m.Equals("Microsoft", StringComparison.OrdinalIgnoreCase)) return null;
        return m.Trim();
    }
}
