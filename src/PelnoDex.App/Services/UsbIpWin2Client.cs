/*
 * Drives the usbip-win2 command-line client to see and use devices that another PC shares. Listing
 * runs list --remote and keeps only the output lines the Row pattern matches, each becoming a
 * UsbDevice tagged with the host. Attaching runs attach with the device's BusId and reads the
 * local port from the output, and DetachAsync later needs that port. Availability depends on
 * whether the tool resolved a path.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace PelnoDex.App.Services;

/// <summary>Liga dispositivos de outro PC com o usbip-win2 (list / attach / detach).</summary>
public class UsbIpWin2Client : IAttachClient
{
    // "    1-4    : FTDI : FT232 Serial (UART) IC (0403:6001)"
    private static readonly Regex Row = new(@"^\s*(?<bus>\d+-[\d.]+)\s*:\s*(?<desc>.*?)\s*\((?<hw>[0-9a-fA-F]{4}:[0-9a-fA-F]{4})\)\s*$");
    /// <summary>
    /// Takes the first "port N" in the attach output. With no match, AttachAsync throws.
    /// </summary>
    private static readonly Regex AttachedPort = new(@"port (?<port>\d+)");

    /// <summary>
    /// The tool is given its name and two candidate install paths under Program Files.
    /// </summary>
    private readonly CommandLineTool _tool = new("usbip",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "USBip", "usbip.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "usbip-win2", "usbip.exe"));

    public bool IsAvailable => _tool.Path is not null;

    public string StatusText => IsAvailable
        ? "Cliente USB/IP (usbip-win2) pronto."
        : "Falta o cliente USB/IP (usbip-win2) neste PC. Carrega em Instalar para ligar dispositivos.";

    public async Task<IReadOnlyList<UsbDevice>> ListRemoteAsync(string host, CancellationToken ct = default)
    {
        var output = await _tool.RunAsync($"list --remote {host}", ct);
        // For the sample row in the comment above Row, this gives BusId "1-4", Description "FTDI :
        // FT232 Serial (UART) IC" and HardwareId "0403:6001". Header lines and blank lines do not
        // match and are dropped. The id is lowercased so it compares equal however the tool prints
        // the hex.
        return output.Split('\n')
            .Select(line => Row.Match(line.TrimEnd('\r')))
            .Where(m => m.Success)
            .Select(m => new UsbDevice
            {
                BusId = m.Groups["bus"].Value,
                HardwareId = m.Groups["hw"].Value.ToLowerInvariant(),
                Description = m.Groups["desc"].Value,
                Host = host,
            })
            .ToList();
    }

    /// <summary>Liga o dispositivo de host (na porta TCP dada, ou a 3240); devolve a porta local do usbip.</summary>
    public async Task<int> AttachAsync(string host, UsbDevice device, int? tcpPort = null, CancellationToken ct = default)
    {
        // PostoAgent.UsbIpPort is used when no port is given. The bus id goes into the command
        // exactly as stored.
        var output = await _tool.RunAsync($"--tcp-port {tcpPort ?? PostoAgent.UsbIpPort} attach --remote {host} --bus-id {device.BusId}", ct);
        var m = AttachedPort.Match(output);
        if (!m.Success) throw new InvalidOperationException("O usbip não indicou a porta: " + output.Trim());
        var port = int.Parse(m.Groups["port"].Value);
        // On this operator PC, IsShared means attached. Both setters raise change notifications
        // for the UI.
        device.IsShared = true;
        device.AttachedPort = port;
        return port;
    }

    /// <summary>
    /// Takes the local port returned by AttachAsync, not the bus id.
    /// </summary>
    public Task DetachAsync(int port, CancellationToken ct = default)
        => _tool.RunAsync($"detach --port {port}", ct);
}
