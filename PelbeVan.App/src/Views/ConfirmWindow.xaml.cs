/*
 * Shows a confirmation dialog built from a recap record and reports through Choice which button
 * closed it: 1 for confirm, 2 for the optional secondary action, 0 when cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.App.Infrastructure;
using PelbeVan.App.ViewModels;

namespace PelbeVan.App.Views;

public sealed record RecapSection(string Header, IReadOnlyList<string> Lines);

public sealed record RecapContent(string Heading, string Intro, IReadOnlyList<RecapSection> Sections,
    string Footnote, string ConfirmText, string? SecondaryText = null)
{
    /// <summary>
    /// Reports whether a secondary action was supplied; null or empty text counts as none.
    /// </summary>
    public bool HasSecondary => !string.IsNullOrEmpty(SecondaryText);
}

public partial class ConfirmWindow : Window
{
    public ConfirmWindow(RecapContent content)
    {
        InitializeComponent();
        DataContext = content;
        WindowCorners.Attach(this, 2);
        Loaded += (_, _) => Accept.Focus();
    }

    public int Choice { get; private set; }

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        Choice = 1;
        DialogResult = true;
    }

    private void OnSecondary(object sender, RoutedEventArgs e)
    {
        Choice = 2;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        try
        {
            // Setting DialogResult throws when the window was not opened with ShowDialog, so the
            // fallback just closes it.
            DialogResult = false;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }
}
