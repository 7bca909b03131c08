/*
 * Drives usbipd-win to share this PC's USB devices. ListAsync parses the list output row by row.
 * ShareAsync and UnshareAsync run bind and unbind through the elevated call and then update the
 * device's IsShared, so the UI reflects the new state without listing again. If the command
 * throws, the flag keeps its old value.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace PelnoDex.App.Services;

/// <summary>Partilha dos dispositivos deste PC com o usbipd-win (list / bind / unbind).</summary>
public class UsbipdWinServer : IShareServer
{
    // "1-4    0403:6001  USB Serial Converter      Not shared"
    private static readonly Regex Row = new(@"^(?<bus>\d+-[\d.]+)\s+(?<hw>[0-9a-fA-F]{4}:[0-9a-fA-F]{4})\s+(?<desc>.*?)\s{2,}(?<state>Not shared|Shared( \(forced\))?|Attached|Allowed|Incompatible hub)\s*$");

    private readonly CommandLineTool _tool = new("usbipd",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "usbipd-win", "usbipd.exe"));

    public bool IsAvailable => _tool.Path is not null;

    public string StatusText => IsAvailable
        ? "Servidor USB/IP (usbipd-win) pronto."
        : "Falta o servidor USB/IP (usbipd-win) neste PC. Carrega em Instalar para o partilhar.";

    public async Task<IReadOnlyList<UsbDevice>> ListAsync(CancellationToken ct = default)
    {
        // The sample row above Row parses to bus "1-4", hardware id "0403:6001", description "USB
        // Serial Converter" and state "Not shared". The lazy description stops at the run of two
        // or more spaces before the state.
        var output = await _tool.RunAsync("list", ct);
        var list = new List<UsbDevice>();
        foreach (var line in output.Split('\n'))
        {
            // Stops at the Persisted: section, so only the rows above it are listed.
            if (line.StartsWith("Persisted:")) break;
            var m = Row.Match(line.TrimEnd('\r'));
            if (!m.Success) continue;
            // "Shared", "Shared (forced)" and "Attached" count as shared. "Not shared", "Allowed"
            // and "Incompatible hub" do not.
            var state = m.Groups["state"].Value;
            list.Add(new UsbDevice
            {
                BusId = m.Groups["bus"].Value,
                HardwareId = m.Groups["hw"].Value.ToLowerInvariant(),
                Description = m.Groups["desc"].Value.Trim(),
                IsShared = state.StartsWith("Shared") || state == "Attached",
            });
        }
        return list;
    }

    public async Task ShareAsync(UsbDevice device, CancellationToken ct = default)
    {
        // Binding goes through the elevated call, and the bus id is passed as stored.
        await _tool.RunElevatedAsync($"bind --busid {device.BusId}", ct);
        device.IsShared = true;
    }

    public async Task UnshareAsync(UsbDevice device, CancellationToken ct = default)
    {
        // The flag is cleared only after unbind returns without throwing.
        await _tool.RunElevatedAsync($"unbind --busid {device.BusId}", ct);
        device.IsShared = false;
    }
}
