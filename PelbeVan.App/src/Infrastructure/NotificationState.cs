using System.Runtime.InteropServices;

namespace PelbeVan.App.Infrastructure;

/// <summary>Whether Windows would show a notification now (not busy, full screen, presenting or in quiet time).</summary>
public static class NotificationState
{
    private const int QUNS_ACCEPTS_NOTIFICATIONS = 5;

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    public static bool AcceptsNotifications()
    {
        try { return SHQueryUserNotificationState(out var s) == 0 && s == QUNS_ACCEPTS_NOTIFICATIONS; }
        catch { return false; }
    }
}
