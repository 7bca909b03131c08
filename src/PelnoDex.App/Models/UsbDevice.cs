using PelnoDex.App.Mvvm;

namespace PelnoDex.App.Services;

/// <summary>Um dispositivo USB: local (deste PC) ou de outro PC da conta (HostName/Host).</summary>
public class UsbDevice : ObservableObject
{
    private bool _isShared;
    private int? _attachedPort;

    public string? BusId { get; set; }
    public string HardwareId { get; set; } = "";
    public string Description { get; set; } = "";
    public string? Manufacturer { get; set; }
    public string? HostName { get; set; }
    public string? Host { get; set; }

    /// <summary>Partilhado (no posto) ou ligado (no operador).</summary>
    public bool IsShared { get => _isShared; set => SetProperty(ref _isShared, value); }

    /// <summary>Porta local do usbip quando ligado neste PC.</summary>
    public int? AttachedPort { get => _attachedPort; set => SetProperty(ref _attachedPort, value); }

    public string DisplayName => string.IsNullOrWhiteSpace(Manufacturer) ? Description : $"{Description} ({Manufacturer})";
}
