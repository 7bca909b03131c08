using System;
using System.Linq;
using System.Threading.Tasks;
using PelnoDex.App.Services;
using PelnoDex.App.ViewModels;
using PelnoDex.App.Views;

namespace PelnoDex.App;

public partial class App : System.Windows.Application
{
    private AppServices? _services;
    private TrayService? _tray;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // Hidden worker mode: the app itself launches a bundled engine
        // installer (silently, quietly) and exits with its exit code. This
        // lets the interactive Share flow elevate one process that BOTH
        // installs the engine and creates the firewall rule — the UAC prompt
        // appears once instead of twice. Must run before anything else.
        var installIdx = Array.FindIndex(e.Args,
            a => a.Equals("--install-engines", StringComparison.OrdinalIgnoreCase));
        // A trailing "--install-engines" with no kind after it falls through to normal startup.
        if (installIdx >= 0 && installIdx + 1 < e.Args.Length)
        {
            var kind = e.Args[installIdx + 1].Trim().ToLowerInvariant();
            int code;
            // Any exception from the installer maps to the fixed nonzero exit code, so the
            // elevating caller always sees a failure instead of a crash.
            try { code = DependencyInstaller.RunBundledSilent(kind); }
            catch { code = 1603; }
            // Exiting here, before base.OnStartup, means worker mode never builds services, a
            // window or a tray icon.
            System.Environment.Exit(code);
            return;
        }

        base.OnStartup(e);

        var services = new AppServices();
        _services = services;
        // Hooked before the window is built so that errors during view-model or window
        // construction still reach telemetry.
        HookErrorReporting(services);

        var vm = new MainViewModel(services);
        var window = new MainWindow { DataContext = vm };
        window.Show();

        // Keep the app running (tray) when the window is closed, and wire up
        // the desktop notifications.
        StartupManager.EnsureDefault();   // auto-start with Windows by default

        _tray = new TrayService(window);
        services.Notifications = _tray;
        if (e.Args.Any(a => a.Equals("--autostart", StringComparison.OrdinalIgnoreCase)))
            _tray.StartHidden();

        // When the OS shuts down or restarts, let the app through instantly
        // (it's already closed) instead of minimising on the shutdown message.
        SessionEnding += (_, _) => _tray?.AllowExit();

        // Dev/test convenience: PELNODEX_START=share|operate auto-logs into
        // the seeded account and jumps straight to that flow, so every
        // screen can be smoke-tested without clicking through the wizard.
        var start = System.Environment.GetEnvironmentVariable("PELNODEX_START");
        if (!string.IsNullOrWhiteSpace(start))
            _ = DevJumpAsync(services, vm, start.Trim().ToLowerInvariant());
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        _tray?.Dispose();
        base.OnExit(e);
    }

    private void HookErrorReporting(AppServices services)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            _ = services.Telemetry.ErrorAsync(args.Exception.Message, args.Exception.ToString(), "dispatcher");
            args.Handled = true; // keep the app alive; a single action failing shouldn't kill it
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                services.Telemetry.ErrorAsync(ex.Message, ex.ToString(), "unhandled").GetAwaiter().GetResult();
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _ = services.Telemetry.ErrorAsync(args.Exception.Message, args.Exception.ToString(), "task");
            // Marks the exception as observed so the runtime takes no further action on it.
            args.SetObserved();
        };
    }

    private static async Task DevJumpAsync(AppServices services, MainViewModel vm, string start)
    {
        try
        {
            await services.Backend.LoginAsync("demo@devices.example", "demo");
            switch (start)
            {
                case "share": vm.ShowShare(); break;
                case "operate": vm.ShowOperate(); break;
                // An unrecognised PELNODEX_START value still logs in, then lands on role
                // selection.
                default: vm.NavigateToRoleSelect(); break;
            }
        }
        catch { /* dev aid only — never blocks normal startup */ }
    }
}
