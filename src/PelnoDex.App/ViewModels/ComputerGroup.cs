/*
 * Holds one computer entry for a list: its name, whether it is this PC, expansion and online flags
 * that raise change notifications, and its devices.
 */
using System.Collections.ObjectModel;
using PelnoDex.App.Mvvm;
using PelnoDex.App.Services;

namespace PelnoDex.App.ViewModels;

/// <summary>Um computador da lista — "Este computador" ou um cliente/host anunciado.</summary>
public class ComputerGroup : ObservableObject
{
    private bool _isExpanded;
    public required string Name { get; init; }
    public bool IsThisPc { get; init; }
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }
    private bool _online = true;
    public bool Online { get => _online; set => SetProperty(ref _online, value); }
    /// <summary>
    /// Only this PC's entry gets the local label around its name.
    /// </summary>
    public string Title => IsThisPc ? $"Este computador ({Name})" : Name;
    public ObservableCollection<UsbDevice> Devices { get; } = new();
}
