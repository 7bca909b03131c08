/*
 * Keeps the app running in the notification area. The window's Closing is cancelled and the window
 * hidden unless AllowExit was called first, which is why the Exit item sets that flag before
 * shutting down. Open and a double-click bring the window back and activate it. Notifications and
 * the active check run through the window's dispatcher, so they can be called from other threads.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Windows;
using Forms = System.Windows.Forms;

namespace PelnoDex.App.Services;

/// <summary>Ícone na área de notificação: fechar a janela esconde-a (a app continua a servir),
/// "Sair" termina. Mostra as notificações do ambiente de trabalho.</summary>
[SupportedOSPlatform("windows")]
public sealed class TrayService : INotificationService, IDisposable
{
    private readonly Window _window;
    private readonly Forms.NotifyIcon _icon;
    /// <summary>
    /// Stays false until AllowExit is called. While it is false, closing the window only hides it.
    /// </summary>
    private bool _allowExit;

    public TrayService(Window window)
    {
        _window = window;
        _icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "PelnoDex",
            Visible = true,
            ContextMenuStrip = new Forms.ContextMenuStrip(),
        };
        _icon.ContextMenuStrip.Items.Add("Abrir", null, (_, _) => ShowWindow());
        // The flag must be set before Shutdown so that OnClosing lets the window close instead of
        // hiding it.
        _icon.ContextMenuStrip.Items.Add("Sair", null, (_, _) => { AllowExit(); System.Windows.Application.Current.Shutdown(); });
        _icon.DoubleClick += (_, _) => ShowWindow();
        _window.Closing += OnClosing;
    }

    /// <summary>
    /// Invoke blocks the calling thread until the UI thread returns the value.
    /// </summary>
    public bool AppIsActive => _window.Dispatcher.Invoke(() => _window.IsActive);

    public void Notify(string title, string message)
        => _window.Dispatcher.Invoke(() => _icon.ShowBalloonTip(5000, title, message, Forms.ToolTipIcon.Info));

    public void AllowExit() => _allowExit = true;

    /// <summary>Arranque com o Windows: fica só no tray.</summary>
    public void StartHidden() => _window.Hide();

    private void ShowWindow()
    {
        _window.Show();
        // Show alone does not restore a minimized window, so the state is reset before Activate.
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowExit) return;
        e.Cancel = true;
        _window.Hide();
    }

    public void Dispose()
    {
        // The icon is hidden before it is disposed, so it leaves the notification area straight
        // away.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
