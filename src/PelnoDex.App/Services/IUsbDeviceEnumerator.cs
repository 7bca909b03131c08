namespace PelnoDex.App.Services;

/// <summary>
/// Enumera los dispositivos USB conectados localmente.
/// </summary>
public interface IUsbDeviceEnumerator
{
    Task<IReadOnlyList<UsbDevice>> ListLocalAsync(CancellationToken ct = default);
}
