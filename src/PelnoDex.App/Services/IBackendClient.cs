/*
 * Defines account sessions (register, log in, resume from a token, refresh and log out), plus
 * fetching plans, announcing this machine's shared devices under a name and IP, and listing the
 * account's devices.
 */
namespace PelnoDex.App.Services;

public interface IBackendClient
{
    Session? Current { get; }
    Task<Session> RegisterAsync(string name, string email, string password, CancellationToken ct = default);
    Task<Session> LoginAsync(string email, string password, CancellationToken ct = default);
    Task<Session> ResumeAsync(string token, CancellationToken ct = default);
    Task<Session> RefreshAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Plan>> GetPlansAsync(CancellationToken ct = default);
    Task AnnounceAsync(string postoName, string ip, IReadOnlyList<UsbDevice> sharedDevices, CancellationToken ct = default);
    Task<IReadOnlyList<UsbDevice>> ListAccountDevicesAsync(CancellationToken ct = default);
    Task LogoutAsync(CancellationToken ct = default);
}
