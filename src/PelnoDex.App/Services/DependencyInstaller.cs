using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace PelnoDex.App.Services;

/// <summary>
/// Garante os componentes do sistema (usbipd-win no posto / usbip-win2 no operar) antes da
/// ligação. Preferência por offline: o instalador oficial empacotado, instalado em modo silencioso
/// com elevação única. Fica também a opção de descarregar do GitHub.
/// </summary>
public class DependencyInstaller : IDependencyInstaller
{
    public const string ServerRole = "server";
    public const string ClientRole = "client";

    private const string ServerRepo = "dorssel/usbipd-win";   // → usbipd-win_*.msi — posto
    private const string ClientRepo = "vadimgrn/usbip-win2";  // → usbip-win2.exe Setup — OPERAR

    /// <summary>Pasta `vendor` junto ao executável, onde pode estar o instalador empacotado.</summary>
    public static string VendorDir => Path.Combine(AppContext.BaseDirectory, "vendor");
    private static string PayloadFileName(string role) => role == ServerRole ? "usbipd-win.msi" : "usbip-win2.exe";
    private static string LicenseFileName(string role) => role == ServerRole ? "usbipd-win.LICENSE.txt" : "usbip-win2.LICENSE.txt";

    // Payload EMBEBIDO no executável (versão portátil de um único ficheiro — autossuficiente).
    private static string EmbeddedPayloadName(string role) => "vendor/" + PayloadFileName(role);
    private static string EmbeddedLicenseName(string role) => "vendor/" + LicenseFileName(role);
    private static string LoosePayload(string role) => Path.Combine(VendorDir, PayloadFileName(role));

    private static Stream? OpenEmbedded(string logicalName)
        => typeof(DependencyInstaller).Assembly.GetManifestResourceStream(logicalName);

    /// <summary>Há instalador disponível offline (ficheiro solto ou embebido) para o componente dado.</summary>
    public static bool HasBundle(string role)
    {
        if (File.Exists(LoosePayload(role))) return true;
        using var s = OpenEmbedded(EmbeddedPayloadName(role));
        return s != null;
    }

    /// <summary>Garante o instalador em disco; se sair de dentro do .exe, extrai-o para a pasta temporária (com a licença).</summary>
    private static string? EnsurePayloadOnDisk(string role)
    {
        var loose = LoosePayload(role);
        if (File.Exists(loose)) return loose;
        using var s = OpenEmbedded(EmbeddedPayloadName(role));
        if (s == null) return null;
        var dir = Path.Combine(Path.GetTempPath(), "PelnoDex-setup");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, PayloadFileName(role));
        using (var fs = File.Create(path)) s.CopyTo(fs);
        try
        {
            using var lic = OpenEmbedded(EmbeddedLicenseName(role));
            if (lic != null) using (var fs = File.Create(Path.Combine(dir, LicenseFileName(role)))) lic.CopyTo(fs);
        }
        catch { }
        return path;
    }

    /// <summary>Instala o componente do posto (usbipd-win) — silencioso com elevação única, com alternativa do GitHub.</summary>
    public Task<bool> InstallServerAsync(IProgress<string> log, CancellationToken ct = default) =>
        InstallRoleAsync(ServerRole, ServerRepo, n => n.EndsWith(".msi", StringComparison.OrdinalIgnoreCase),
            () => new UsbipdWinServer().IsAvailable, log, ct);

    /// <summary>Instala o componente do cliente (usbip-win2 — o software no PC do operar) — silencioso com elevação única.</summary>
    public Task<bool> InstallClientAsync(IProgress<string> log, CancellationToken ct = default) =>
        InstallRoleAsync(ClientRole, ClientRepo,
            n => (n.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) || n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                 && !n.Contains("debug", StringComparison.OrdinalIgnoreCase),
            () => new UsbIpWin2Client().IsAvailable, log, ct);

    private static async Task<bool> InstallRoleAsync(string role, string repo,
        Func<string, bool> assetMatch, Func<bool> isInstalled, IProgress<string> log, CancellationToken ct)
    {
        if (isInstalled()) { log.Report("Componente já instalado."); return true; }

        if (HasBundle(role))
        {
            log.Report("A preparar os componentes do PelnoDex — confirma o pedido (uma só vez)…");
            int bundleCode;
            try { bundleCode = await RunSelfElevatedAsync("--install-engines " + role, ct); }
            catch (System.ComponentModel.Win32Exception) { log.Report("Pedido de administrador cancelado. Os componentes não foram instalados."); return false; }
            if (bundleCode == 0 || isInstalled()) { log.Report("Componentes prontos."); return isInstalled(); }
            log.Report($"Instalação silenciosa terminou com código {bundleCode}. A tentar o instalador oficial…");
        }

        return await DownloadAndInstallAsync(repo, assetMatch, isInstalled, log, ct);
    }

    /// <summary>Arg de arranque do PelnoDex: instala o componente empacotado (server|client) em modo SILENCIOSO a partir do instalador embutido (já com privilégios). Devolve o código do instalador (3010, reinício pendente, conta como 0).</summary>
    public static int RunBundledSilent(string role)
    {
        var path = EnsurePayloadOnDisk(role);
        if (path == null || !File.Exists(path)) return 1601;
        ProcessStartInfo psi;
        if (!path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        {
            psi = new ProcessStartInfo { FileName = path, Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL", UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        }
        else
        {
            psi = new ProcessStartInfo { FileName = "msiexec.exe", Arguments = $"/i \"{path}\" /qn /norestart", UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        }
        using var p = Process.Start(psi);
        if (p == null) return 1603;
        p.WaitForExit();
        return p.ExitCode == 3010 ? 0 : p.ExitCode;
    }

    /// <summary>Relança o próprio PelnoDex com privilégios de administrador (UAC) para executar o instalador empacotado.</summary>
    private static async Task<int> RunSelfElevatedAsync(string args, CancellationToken ct)
    {
        var self = Environment.ProcessPath ?? (Process.GetCurrentProcess().MainModule?.FileName ?? throw new InvalidOperationException("Não foi possível localizar o executável do PelnoDex."));
        var psi = new ProcessStartInfo { FileName = self, Arguments = args, UseShellExecute = true, Verb = "runas", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        using var p = new Process { StartInfo = psi };
        p.Start();
        await p.WaitForExitAsync(ct);
        return p.ExitCode;
    }

    private static async Task<bool> DownloadAndInstallAsync(string repo, Func<string, bool> assetMatch,
        Func<bool> isInstalled, IProgress<string> log, CancellationToken ct)
    {
        var file = await DownloadLatestAssetAsync(repo, assetMatch, log, ct);
        if (file is null) { log.Report("Não consegui obter o instalador. Reinstala o PelnoDex ou contacta o suporte."); return false; }

        log.Report("A instalar — confirma o pedido de administrador…");
        int code;
        try
        {
            code = file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                ? await RunElevatedAsync("msiexec", $"/i \"{file}\" /qn /norestart", ct)   // silencioso (sem assistente)
                : await RunElevatedAsync(file, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL", ct); // Inno Setup silencioso
        }
        catch (System.ComponentModel.Win32Exception) { log.Report("Pedido de administrador cancelado."); return false; }

        log.Report(code is 0 or 3010 || isInstalled() ? "Componentes prontos." : $"Instalador terminou com código {code}.");
        return isInstalled();
    }

    #region Downloads

    // Rids conhecidas (arm64 também aparece como "aarch64").
    private static readonly string[] AllArchTokens = { "x64", "amd64", "arm64", "aarch64", "x86", "win32", "ia64" };

    /// <summary>Rids de matching da OSArchitecture actual.</summary>
    private static string[] ArchTokensFor(Architecture arch) => arch switch
    {
        Architecture.Arm64 => new[] { "arm64", "aarch64" },  // x64 NÃO: no Win-ARM corre emulado, muito pior
        Architecture.X86 => new[] { "x86", "win32" },
        _ => new[] { "x64", "amd64" },
    };

    /// <summary>
    /// Escolhe o asset a partir dos candidatos JÁ filtrados pelo role (lista de (nome,url)), pela
    /// arquitetura do OS. Ordem: rid nativo → ficheiros sem nenhuma rid conhecida. Pura e
    /// determinística numa dada máquina; devolve null se nenhum candidato servir.
    /// </summary>
    public static (string Name, string Url)? SelectAssetForArch(IReadOnlyList<(string Name, string Url)> matching, Architecture osArch)
    {
        foreach (var (name, url) in matching)
            if (ArchTokensFor(osArch).Any(t => name.Contains(t, StringComparison.OrdinalIgnoreCase)))
                return (name, url);
        foreach (var (name, url) in matching)   // ficheiros sem rid (sem nenhum token conhecido)
            if (!AllArchTokens.Any(t => name.Contains(t, StringComparison.OrdinalIgnoreCase)))
                return (name, url);
        return null;
    }

    /// <summary>Lança um instalador com elevação (UAC) e aguarda. Código 0 = ok.</summary>
    internal static async Task<int> RunElevatedAsync(string file, string args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo { FileName = file, Arguments = args, UseShellExecute = true, Verb = "runas", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        using var p = new Process { StartInfo = psi };
        p.Start();
        await p.WaitForExitAsync(ct);
        return p.ExitCode;
    }

    /// <summary>Descarrega o asset mais recente de um release do GitHub que obedeça ao filtro e à arquitetura do OS. Devolve o caminho local ou null.</summary>
    private static async Task<string?> DownloadLatestAssetAsync(string repo, Func<string, bool> match,
        IProgress<string> log, CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("PelnoDex-Setup", "1.0"));
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));

            var json = await http.GetStringAsync($"https://api.github.com/repos/{repo}/releases/latest", ct);
            using var doc = JsonDocument.Parse(json);
            // Candidatos = assets que obedecem ao filtro do role (qualquer arquitetura); a escolha final respeita a do OS.
            var matching = new List<(string Name, string Url)>();
            if (doc.RootElement.TryGetProperty("assets", out var assets))
                foreach (var a in assets.EnumerateArray())
                {
                    var an = a.GetProperty("name").GetString() ?? "";
                    var au = a.GetProperty("browser_download_url").GetString();
                    if (au != null && match(an)) matching.Add((an, au));
                }
            var picked = SelectAssetForArch(matching, RuntimeInformation.OSArchitecture);
            if (picked is null)
            {
                log.Report($"Sem instalador para a tua arquitetura ({RuntimeInformation.OSArchitecture}).");
                return null;
            }
            var (name, url) = picked.Value;
            log.Report($"A descarregar {name}…");

            var dir = Path.Combine(Path.GetTempPath(), "PelnoDex-setup");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            using var src = await http.GetStreamAsync(url, ct);
            using var dst = File.Create(path);
            await src.CopyToAsync(dst, ct);
            return path;
        }
        catch (Exception ex)
        {
            log.Report("Falha a descarregar: " + ex.Message);
            return null;
        }
    }

    #endregion
}
