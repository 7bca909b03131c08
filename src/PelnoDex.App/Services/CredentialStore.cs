using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PelnoDex.App.Services;

/// <summary>Guarda o token de sessão entre execuções, protegido com DPAPI (por utilizador do Windows).</summary>
public static class CredentialStore
{
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelnoDex");

    private static string FilePath => Path.Combine(Dir, "session.dat");
    private static string ClientPath => Path.Combine(Dir, "client.dat");

    public static void Save(string token) => Write(FilePath, token);
    public static string? Load() => Read(FilePath);
    public static void Clear() => Delete(FilePath);

    // Credencial separada para o perfil de OPERADOR (PCs de outros utilizadores), para que a sessão
    // de partilha e a do operador não se apaguem uma à outra.
    public static void SaveClient(string token, string computer) => Write(ClientPath, token + "\n" + computer);
    public static (string token, string computer)? LoadClient()
    {
        var raw = Read(ClientPath);
        if (raw is null) return null;
        // Splits only at the first newline, so "abc\nPC-01" gives token "abc" and computer
        // "PC-01". A token containing a newline would be cut there, and data with no newline
        // yields null.
        var parts = raw.Split('\n', 2);
        return parts.Length == 2 ? (parts[0], parts[1]) : null;
    }
    public static void ClearClient() => Delete(ClientPath);

    /// <summary>
    /// Every failure is swallowed, so callers cannot tell whether the value was persisted.
    /// </summary>
    private static void Write(string path, string value)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // With CurrentUser scope only the same Windows user can decrypt, so Read returns null
            // for anyone else.
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(path, bytes);
        }
        catch { /* se não conseguir guardar, apenas não persiste */ }
    }

    private static string? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            var s = Encoding.UTF8.GetString(bytes);
            // Whitespace-only content counts as no stored value.
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        catch { return null; }
    }

    private static void Delete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
