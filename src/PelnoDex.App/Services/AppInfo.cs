using System.Reflection;
using System.Runtime.InteropServices;

namespace PelnoDex.App.Services;

/// <summary>Metadados da aplicação: versão (do csproj), SO e nome do PC.</summary>
public static class AppInfo
{
    public static string Version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 1, 0);
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public static string Os => RuntimeInformation.OSDescription;
    public static string Machine => Environment.MachineName;
}
