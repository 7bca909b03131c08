/*
 * Lists local USB devices and shares or unshares one, reporting whether sharing is available and a
 * status text.
 */
namespace PelnoDex.App.Services;

public interface IShareServer
{
    bool IsAvailable { get; }
    string StatusText { get; }
    Task<IReadOnlyList<UsbDevice>> ListAsync(CancellationToken ct = default);
    Task ShareAsync(UsbDevice device, CancellationToken ct = default);
    Task UnshareAsync(UsbDevice device, CancellationToken ct = default);
}
