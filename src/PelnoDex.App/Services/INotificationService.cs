namespace PelnoDex.App.Services;

public interface INotificationService
{
    void Notify(string title, string message);

    /// <summary>True si la ventana principal está en primer plano.</summary>
    bool AppIsActive { get; }

    /// <summary>Permite que el próximo cierre sea definitivo (no ir al tray).</summary>
    void AllowExit();
}
