/*
 * Holds a build-time constant and the status values that Syncer.StatusOf gives each package when
 * it compares the server manifest with what is installed locally.
 */
namespace SBGModLauncher
{
    internal static class BuildConfig
    {
        public const string DefaultServer = "";
    }

    internal enum PackageStatus
    {
        UpToDate,      // установлен, не отличается от сервера
        UpdateAvailable, // установлен другой (новее/старее)
        NotInstalled,  // нужен, но не установлен
        Disabled,      // не нужен и не установлен
        WillDisable,   // установлен, но в новой конфигурации не нужен — уберём
        RemovedOnServer, // отмечен к установке, но его больше нет на сервере
    }
}
