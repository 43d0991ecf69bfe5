using System.Windows;
using PelbeVan.App.Views;

namespace PelbeVan.App.Infrastructure;

/// <summary>The modal questions the pages ask, each owned by the main window when it is shown.</summary>
public static class Dialogs
{
    private static Window? Owner()
    {
        var app = Application.Current;
        if (app is null) return null;
        return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
               ?? (app.MainWindow is { IsVisible: true } m ? m : null);
    }

    /// <summary>Shows the recap; true only when the user pressed the confirming button.</summary>
    public static bool Recap(RecapContent content) => RecapChoice(content) == 1;

    /// <summary>0 = cancelled, 1 = confirmed, 2 = the secondary button.</summary>
    public static int RecapChoice(RecapContent content)
    {
        var w = new ConfirmWindow(content);
        if (Owner() is { } o) w.Owner = o;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return w.ShowDialog() == true ? w.Choice : 0;
    }

    public static bool Confirm(string message, string caption = "PelbeVan")
    {
        var o = Owner();
        var r = o is null
            ? MessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question)
            : MessageBox.Show(o, message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
        return r == MessageBoxResult.Yes;
    }

    public static void Info(string message)
    {
        var o = Owner();
        if (o is null) MessageBox.Show(message, "PelbeVan", MessageBoxButton.OK, MessageBoxImage.Information);
        else MessageBox.Show(o, message, "PelbeVan", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>The M-Lab consent before the first public speed test.</summary>
    public static (bool Agreed, bool Remember) MlabConsent()
    {
        var w = new MlabConsentWindow();
        if (Owner() is { } o) w.Owner = o;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var ok = w.ShowDialog() == true;
        return (ok, ok && w.RememberChoice);
    }

    /// <summary>The chosen path, or null when cancelled. The filter is "label|*.ext".</summary>
    public static string? SaveFile(string defaultName, string filter)
    {
        var d = new Microsoft.Win32.SaveFileDialog { FileName = defaultName, Filter = filter, OverwritePrompt = true };
        var o = Owner();
        var ok = o is null ? d.ShowDialog() : d.ShowDialog(o);
        return ok == true ? d.FileName : null;
    }
}
