/*
 * Shows a consent dialog bound to itself that displays the daily speed-test limit, offers a
 * privacy link, and reports accept or cancel through DialogResult.
 */
using System.Diagnostics;
using System.Windows;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Configuration;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Localization;

namespace PelbeVan.App.Views;

public partial class MlabConsentWindow : Window
{
    public MlabConsentWindow()
    {
        InitializeComponent();
        DataContext = this;
        WindowCorners.Attach(this, 2);
        Loaded += (_, _) => Accept.Focus();
    }

    public string PrivacyUrlText => PrivacyUrl;
    public string LimitText => Loc.F("MLab.ConsentLimit", SpeedTestUsage.DailyLimit);
    /// <summary>
    /// Only a checked box counts; unchecked or indeterminate gives false.
    /// </summary>
    public bool RememberChoice => Remember.IsChecked == true;
    public const string PrivacyUrl = "https://www.measurementlab.net/privacy/";

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Falls back to Close when the window was not shown modally, since setting DialogResult
        // then throws.
        try { DialogResult = false; } catch (InvalidOperationException) { Close(); }
    }

    private void OnPrivacy(object sender, RoutedEventArgs e)
    {
        WebLink.TryOpen(PrivacyUrl, uri =>
        {
            try
            {
                // Starts explorer.exe with the quoted absolute URI; any launch failure is
                // swallowed so the dialog stays open.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + uri.AbsoluteUri + "\"") { UseShellExecute = false });
            }
            catch
            {
            }
        });
    }
}
