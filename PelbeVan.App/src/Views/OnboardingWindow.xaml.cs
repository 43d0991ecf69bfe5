/*
 * Runs a three-step onboarding dialog that binds to itself. Next and Back change Step, whose
 * setter clamps the value to 1–3 and raises change notices for every flag derived from it, so the
 * XAML can show one step at a time and enable Back. Activate and Later both end the dialog and
 * differ only in setting ActivateRequested, which stays readable after the dialog closes. A
 * language-change subscription refreshes the step caption and is removed when the window closes.
 */
using System.Windows;
using System.Runtime.CompilerServices;
using PelbeVan.App.Infrastructure;
using PelbeVan.App.ViewModels;
using PelbeVan.Core.Localization;

namespace PelbeVan.App.Views;

public partial class OnboardingWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    public OnboardingWindow(ShellViewModel shell)
    {
        Shell = shell;
        InitializeComponent();
        DataContext = this;
        WindowCorners.Attach(this, 2);
        Loc.LanguageChanged += OnLanguageChanged;
        // Unsubscribing on close stops the static event from keeping this closed window
        // referenced.
        Closed += (_, _) => Loc.LanguageChanged -= OnLanguageChanged;
         Loaded += (_, _) => NextButton.Focus();
    }

    public ShellViewModel Shell { get; }
    private int _step = 1;
    public int Step
    {
        get => _step;
        set
        {
            // Clamping keeps Next on step 3 at 3 (3 + 1 becomes 3) and Back on step 1 at 1;
            // notices are raised even when the value does not change.
            _step = Math.Clamp(value, 1, 3);
            foreach (var p in new[] { nameof(Step), nameof(StepText),
                nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(CanGoBack) }) Raise(p);
        }
    }
    /// <summary>
    /// Computed on each read, so the language handler only has to raise this name for the caption
    /// to be rebuilt.
    /// </summary>
    public string StepText => Loc.F("Onb.Step", _step, 3);
    public bool IsStep1 => _step == 1;
    public bool IsStep2 => _step == 2;
    public bool IsStep3 => _step == 3;
    public bool CanGoBack => _step > 1;
    public bool ActivateRequested { get; private set; }

    private void OnLanguageChanged() => Raise(nameof(StepText));
    private void OnNext(object sender, RoutedEventArgs e) => Step++;
    private void OnBack(object sender, RoutedEventArgs e) => Step--;
    private void OnActivate(object sender, RoutedEventArgs e) { ActivateRequested = true; Finish(); }
    private void OnLater(object sender, RoutedEventArgs e) => Finish();

    private void Finish()
    {
        // Setting DialogResult throws InvalidOperationException when the window was not opened
        // with ShowDialog, so the catch falls back to a plain Close.
        try { DialogResult = true; }
        catch (InvalidOperationException) { Close(); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
