/*
 * Lists a host's remote USB devices and attaches one, returning a port number that DetachAsync
 * later takes.
 */
namespace PelnoDex.App.Services;

public interface IAttachClient
{
    bool IsAvailable { get; }
    string StatusText { get; }
    Task<IReadOnlyList<UsbDevice>> ListRemoteAsync(string host, CancellationToken ct = default);
    Task<int> AttachAsync(string host, UsbDevice device, int? tcpPort = null, CancellationToken ct = default);
    Task DetachAsync(int port, CancellationToken ct = default);
}
