namespace PelnoDex.App.Services;

public interface IDependencyInstaller
{
    /// <summary>Instala usbipd-win (server-side). Requiere elevación.</summary>
    Task<bool> InstallServerAsync(IProgress<string> log, CancellationToken ct = default);

    /// <summary>Instala VHCI Driver (usbip-win, client-side). Requiere elevación.</summary>
    Task<bool> InstallClientAsync(IProgress<string> log, CancellationToken ct = default);
}
