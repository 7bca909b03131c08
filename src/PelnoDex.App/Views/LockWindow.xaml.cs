/*
 * Keeps a window in place until AllowClose is called. Minimising turns into maximising, losing
 * focus brings it back on top, and close requests are cancelled.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace PelnoDex.App.Views;

public partial class LockWindow : Window
{
    private bool _allowClose;

    public LockWindow()
    {
        InitializeComponent();
        StateChanged += OnStateChanged;
        Deactivated += OnDeactivated;
        Closing += OnClosing;
    }

    public void AllowClose() => _allowClose = true;

    private void OnStateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Maximized;
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        // Once closing is allowed, the window may lose focus normally.
        if (_allowClose) return;
        // Volta a pôr a janela à frente quando perde o foco.
        Topmost = false;
        // Turning Topmost off and on puts the window back above others before Activate takes
        // focus.
        Topmost = true;
        Activate();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_allowClose)
            e.Cancel = true;
    }
}
