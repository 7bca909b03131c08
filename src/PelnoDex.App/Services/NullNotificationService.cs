namespace PelnoDex.App.Services;

/// <summary>Sem notificações: o padrão até o tray ser ligado.</summary>
public class NullNotificationService : INotificationService
{
    public void Notify(string title, string message) { }
    public bool AppIsActive => false;
    public void AllowExit() { }
}
