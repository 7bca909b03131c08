/*
 * Unit tests that need no backend: when a licence counts as active and how it is summarised, which
 * usbip-win2 installer is picked for an OS architecture, and what the install worker gives back
 * when no installer is bundled.
 */
using System.Runtime.InteropServices;
using PelnoDex.App.Services;

namespace PelnoDex.Tests;

public class RulesTests
{
    [Fact]
    public void License_is_active_only_while_active_and_not_expired()
    {
        var active = new License("mensal", "active", DateTimeOffset.UtcNow.AddDays(3));
        Assert.True(active.IsActive);
        // The summary shows the plan capitalised and the expiry date in local time.
        Assert.Equal($"Mensal, até {active.ExpiresAt.ToLocalTime():dd/MM/yyyy}", active.Summary);
        // Expiry one minute in the past or a status other than "active" each make the licence
        // inactive.
        Assert.False(new License("mensal", "active", DateTimeOffset.UtcNow.AddMinutes(-1)).IsActive);
        Assert.False(new License("mensal", "canceled", DateTimeOffset.UtcNow.AddDays(3)).IsActive);
    }

    [Fact]
    public void Installer_is_chosen_by_the_os_architecture()
    {
        var assets = new List<(string Name, string Url)>
        {
            ("usbip-win2-5.0-x64.exe", "x64"), ("usbip-win2-5.0-ARM64.exe", "arm64"), ("usbip-win2-5.0.exe", "any"),
        };
        Assert.Equal("arm64", DependencyInstaller.SelectAssetForArch(assets, Architecture.Arm64)?.Url);
        Assert.Equal("x64", DependencyInstaller.SelectAssetForArch(assets, Architecture.X64)?.Url);
        // X86 has no asset of its own, so the one without an architecture suffix is chosen.
        Assert.Equal("any", DependencyInstaller.SelectAssetForArch(assets, Architecture.X86)?.Url);
        // Without that generic asset, X86 gets null.
        Assert.Null(DependencyInstaller.SelectAssetForArch(assets.Take(2).ToList(), Architecture.X86));
    }

    [Fact]
    public void Install_engines_worker_answers_1601_without_a_bundled_installer()
    {
        Assert.False(DependencyInstaller.HasBundle(DependencyInstaller.ServerRole));
        // With no bundled installer, both roles are expected to give 1601.
        Assert.Equal(1601, DependencyInstaller.RunBundledSilent(DependencyInstaller.ServerRole));
        Assert.Equal(1601, DependencyInstaller.RunBundledSilent(DependencyInstaller.ClientRole));
    }
}
