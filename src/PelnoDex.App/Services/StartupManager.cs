using System.Runtime.Versioning;
using Microsoft.Win32;

namespace PelnoDex.App.Services;

/// <summary>Arranque com o Windows: a entrada Run do utilizador inicia a app com --autostart (no tray).</summary>
[SupportedOSPlatform("windows")]
public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PelnoDex";

    /// <summary>Liga o arranque automático por omissão, se ainda não houver entrada.</summary>
    public static void EnsureDefault()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (key.GetValue(ValueName) is null && Environment.ProcessPath is { } exe)
                key.SetValue(ValueName, $"\"{exe}\" --autostart");
        }
        catch { /* sem acesso ao registo: fica sem arranque automático */ }
    }
}
