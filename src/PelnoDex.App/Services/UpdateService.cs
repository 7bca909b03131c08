using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace PelnoDex.App.Services;

/// <summary>Procura versões novas da app e corre o instalador descarregado.</summary>
public class UpdateService : ApiClient
{
    public UpdateService(string apiUrl) : base(apiUrl) { }

    /// <summary>A versão mais recente, ou null quando esta (AppInfo.Version) já é a atual.</summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            var info = await SendAsync<UpdateInfo>(HttpMethod.Get, "api/updates/latest?current=" + AppInfo.Version, null, ct);
            return info is not null && Version.TryParse(info.Version, out var latest) && latest > Version.Parse(AppInfo.Version)
                ? info : null;
        }
        catch { return null; }
    }

    /// <summary>Descarrega o instalador do anfitrião da API e inicia-o; true quando arrancou.</summary>
    public async Task<bool> DownloadAndApplyAsync(string url, CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient();
            var uri = new Uri(BaseAddress, url);
            if (uri.GetLeftPart(UriPartial.Authority) != BaseAddress.GetLeftPart(UriPartial.Authority)) return false; // outro anfitrião
            var dir = Path.Combine(Path.GetTempPath(), "PelnoDex-update");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, Path.GetFileName(uri.LocalPath));
            await using (var src = await http.GetStreamAsync(uri, ct))
            await using (var dst = File.Create(path))
                await src.CopyToAsync(dst, ct);
            using var p = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return p is not null;
        }
        catch { return false; }
    }
}

public record UpdateInfo(string Version, string Notes, string Url, bool Mandatory);
