/*
 * Runs the account and licence page: a sign-in form (email, password from a PasswordBox, optional
 * one-time code, privacy consent) and a licence card whose properties are all read from the
 * licence service's current status. The sign-in, refresh and sign-out commands share the _busy
 * flag. Each one sets it, runs its work through the shell's busy wrapper with the service call
 * moved off the UI thread, then clears the flag and calls Raise in a finally block. Raise
 * re-notifies every card property and requeries command availability, and licence status events
 * reach it through Ui.Post. The privacy notice is read from embedded resources and cached per
 * language in a static dictionary.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Configuration;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Licensing;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// User account + licence page.
/// </summary>
public sealed class LicenseViewModel : ObservableObject, IPage
{
    private readonly AppServices _s;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// _busy is assigned directly rather than through Set, so every writer must raise IsBusy and
    /// requery commands by hand.
    /// </summary>
    private bool _otpVisible, _privacyAccepted, _showPrivacy, _busy;

    private string _email = "", _otp = "";
    private Text _error = Text.Empty;

    /// <summary>Link launcher override. When set, links are handed to it instead of
    /// being opened through Explorer.</summary>
    internal static Action<Uri>? LaunchOverride;

    public LicenseViewModel(AppServices services, ShellViewModel shell)
    {
        _s = services;
        _shell = shell;

        // Sign-in is enabled only while idle, with privacy accepted and a non-blank email; the
        // password is checked later in SignInAsync because it arrives as the PasswordBox
        // parameter.
        SignInCommand = new AsyncRelayCommand(p => SignInAsync(p as PasswordBox),
            _ => !_busy && PrivacyAccepted && Email.Trim().Length > 0);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !_busy);
        SignOutCommand = new AsyncRelayCommand(SignOutAsync, () => !_busy);
        TogglePrivacyCommand = new RelayCommand(() => ShowPrivacy = !ShowPrivacy);
        OpenSignupCommand = new RelayCommand(() =>
            OpenLink(_s.Settings.SignupUriFor(Loc.Language), "Link.SignupOpened", "Link.SignupMissing"));
        OpenResetCommand = new RelayCommand(() =>
            OpenLink(_s.Settings.HwidResetUriFor(Loc.Language), "Link.ResetOpened", "Link.ResetMissing"));
        OpenLicenseCommand = new RelayCommand(() =>
            OpenLink(_s.Settings.LicenseUriFor(Loc.Language), "Link.LicenseOpened", "Link.LicenseMissing"));

        _s.License.StatusChanged += (_, _) => Ui.Post(Raise);
        // Pre-fills the form with the remembered email, or an empty string when there is none.
        _email = _s.License.RememberedEmail ?? "";
    }

    public bool IsBusy => _busy;
    /// <summary>
    /// The page mode follows whether a local activation exists, not the status state, so an
    /// activated but expired licence still shows the licence card.
    /// </summary>
    public bool IsSignInMode => !_s.License.HasLocalActivation;
    public bool IsLicenseMode => !IsSignInMode;

    public string Email { get => _email; set => Set(ref _email, value); }
    public string Otp { get => _otp; set => Set(ref _otp, value); }
    public bool OtpVisible { get => _otpVisible; private set => Set(ref _otpVisible, value); }
    public bool PrivacyAccepted { get => _privacyAccepted; set => Set(ref _privacyAccepted, value); }
    public bool ShowPrivacy { get => _showPrivacy; set => Set(ref _showPrivacy, value); }

    /// <summary>Bundled privacy notice, read from an embedded UTF-8 resource.</summary>
    public string PrivacyText => LoadPrivacy(Loc.Language);

    public string ErrorText => _error.ToString();

    private void SetError(Text t)
    {
        _error = t;
        OnPropertyChanged(nameof(ErrorText));
    }

    // ── Licence card ───────────────────────────────────────────

    private LicenseStatus St => _s.License.Status;

    /// <summary>Headline state.</summary>
    public string StateText => Loc.T(St.State switch
    {
        LicenseState.ValidOnline => "LicState.Valid",
        LicenseState.ValidOffline => "LicState.ValidOffline",
        LicenseState.OfflineGraceExpired => "LicState.GraceExpired",
        LicenseState.Expired => "LicState.Expired",
        LicenseState.OtherMachine => "LicState.OtherMachine",
        LicenseState.Suspended => "LicState.Suspended",
        LicenseState.Revoked => "LicState.Revoked",
        LicenseState.Invalid => "LicState.Invalid",
        _ => "LicState.NotSignedIn",
    });

    /// <summary>
    /// NotSignedIn gets the Idle key, while every state not listed, including GraceExpired and Expired,
    /// falls to "Bad".
    /// </summary>
    public string StateKey => St.State switch
    {
        LicenseState.ValidOnline => "Good",
        LicenseState.ValidOffline => "Warn",
        LicenseState.NotSignedIn => "Idle",
        _ => "Bad",
    };

    public string StateMessage => St.Message.ToString();
    /// <summary>
    /// Hides the message when it only repeats the headline, e.g. "Licence expired." against
    /// "licence expired" compares equal once trailing dots are trimmed and case is ignored.
    /// </summary>
    public bool ShowStateMessage => !string.Equals(StateMessage.TrimEnd('.'), StateText.TrimEnd('.'), StringComparison.OrdinalIgnoreCase);
    public bool ShowResetLink => St.State == LicenseState.OtherMachine;

    /// <summary>
    /// Falls back from the status email to the remembered email, then to a dash.
    /// </summary>
    public string AccountEmail => St.Email ?? _s.License.RememberedEmail ?? "—";
    public string LastValidatedText => St.LastValidatedUtc is { } l
        ? l.ToLocalTime().ToString("g", Loc.Culture) : Loc.T("Lic.Never");
    /// <summary>
    /// With an expiry date, an Expired state picks the short expired text, otherwise a test licence
    /// picks the test wording; without an expiry date the licence is shown as perpetual.
    /// </summary>
    public string ExpiryText => St.LicenseExpiry is { } e
        ? Loc.F(St.State == LicenseState.Expired ? "Lic.ExpiredOnShort"
              : St.IsTest ? "Lic.TestValidUntil" : "Lic.ValidUntil", e.ToLocalTime().DateTime)
        : Loc.T("Lic.Perpetual");

    /// <summary>
    /// Test licences ask for a purchase whatever their state.
    /// </summary>
    public bool NeedsPurchase =>
        St.IsTest || St.State is LicenseState.Expired or LicenseState.Suspended or LicenseState.Revoked;

    public AsyncRelayCommand SignInCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SignOutCommand { get; }
    public RelayCommand TogglePrivacyCommand { get; }
    public RelayCommand OpenSignupCommand { get; }
    public RelayCommand OpenResetCommand { get; }
    public RelayCommand OpenLicenseCommand { get; }

    private void OpenLink(Uri? url, string openedKey, string missingKey)
    {
        try
        {
            // A true result from TryOpen reports the opened key in the status bar; false reports
            // the missing key. Any exception, including one thrown by the launcher, ends in the
            // browser-failed message.
            if (WebLink.TryOpen(url?.AbsoluteUri, uri =>
                {
                    // Explorer takes the whole URI as ONE quoted argument, so spaces/'&'
                    // in it are never re-split as program arguments.
                    var handler = LaunchOverride;
                    // The override is copied to a local once, so a single value is both checked
                    // and called.
                    if (handler is not null)
                    {
                        handler(uri);
                        return;
                    }

                    Process.Start(new ProcessStartInfo("explorer.exe",
                        "\"" + uri.AbsoluteUri + "\"")
                    { UseShellExecute = false });
                }))
                _shell.Status(Text.Of(openedKey));
            else
                Report(Text.Of(missingKey));
        }
        catch
        {
            Report(Text.Of("Link.BrowserFailed"));
        }
    }

    /// <summary>Sign-in failures are inline errors; post-sign-in outcomes are dialogs.</summary>
    private void Report(Text message)
    {
        // The current mode decides the channel: an inline error on the sign-in form, a dialog once
        // activated; the status bar gets the message either way.
        if (IsSignInMode)
            SetError(message);
        else
            Dialogs.Info(message.ToString());

        _shell.Status(message);
    }

    public Task OnShownAsync()
    {
        Raise();
        return Task.CompletedTask;
    }

    private void Raise()
    {
        foreach (var p in new[]
        {
            nameof(IsSignInMode), nameof(IsLicenseMode), nameof(StateText), nameof(StateKey), nameof(StateMessage),
            nameof(AccountEmail), nameof(LastValidatedText), nameof(ExpiryText), nameof(ShowResetLink),
            nameof(IsBusy), nameof(ShowStateMessage), nameof(NeedsPurchase),
        }) OnPropertyChanged(p);
        // Command availability depends on _busy and the status, which WPF does not watch, so the
        // requery is forced here.
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task SignInAsync(PasswordBox? box)
    {
        var password = box?.Password ?? "";
        // An empty password is rejected before the busy state is entered, so no service call is
        // made.
        if (password.Length == 0)
        {
            SetError(Text.Of("Lic.EnterPassword"));
            return;
        }

        _busy = true;
        OnPropertyChanged(nameof(IsBusy));
        SetError(Text.Empty);
        try
        {
            await _shell.RunBusyAsync(Text.Of("Lic.SigningIn"), async () =>
            {
                // The one-time code is sent only once its field has been shown; otherwise null
                // goes to the service.
                var r = await Task.Run(() => _s.License.SignInAsync(Email, password, OtpVisible ? Otp : null, ""));
                // Drops the local copy of the password as soon as the call returns.
                password = "";

                // When a code is required, the PasswordBox is left filled so that the next submit
                // resends the password together with the code.
                if (r.OtpRequired)
                {
                    OtpVisible = true;
                    SetError(Text.Of("Lic.EnterOtp"));
                    _shell.Status(r.Message);
                    return;
                }
                // On failure the service message goes inline and the status bar gets a generic
                // activation-failed text.
                if (!r.Success)
                {
                    SetError(r.Message);
                    _shell.Status(Text.Of("Lic.ActivationFailed"));
                    return;
                }

                // Only a successful sign-in clears the password box and resets the code field.
                box?.Clear();
                Otp = "";
                OtpVisible = false;
                _shell.Status(r.Message);
                _shell.NotifyChanged();
            });
        }
        finally
        {
            // The finally block resets busy and refreshes bindings even when the wrapped work
            // throws.
            _busy = false;
            Raise();
        }
    }

    private async Task RefreshAsync()
    {
        _busy = true;
        OnPropertyChanged(nameof(IsBusy));
        try
        {
            await _shell.RunBusyAsync(Text.Of("Lic.Checking"), async () =>
            {
                var s = await Task.Run(() => _s.License.RefreshAsync());
                _shell.Status(s.Message);
                _shell.NotifyChanged();
            });
        }
        finally
        {
            _busy = false;
            Raise();
        }
    }

    private async Task SignOutAsync()
    {
        // Asks for confirmation before entering the busy state, so cancelling changes nothing.
        if (!Dialogs.Confirm(Loc.T("Lic.SignOutConfirm")))
            return;

        _busy = true;
        OnPropertyChanged(nameof(IsBusy));
        try
        {
            await _shell.RunBusyAsync(Text.Of("Lic.SigningOut"), async () =>
            {
                var r = await Task.Run(() => _s.License.SignOutAsync());
                // Shows the first sign-out message, or empty text when none came back.
                _shell.Status(r.Messages.FirstOrDefault() ?? Text.Empty);
                Email = "";
                _shell.NotifyChanged();
            });
        }
        finally
        {
            _busy = false;
            Raise();
        }
    }

    /// <summary>
    /// Static, so every instance shares it; entries are stored even when the text is empty.
    /// </summary>
    private static readonly Dictionary<string, string> PrivacyCache = new();

    private static string LoadPrivacy(string language)
    {
        if (PrivacyCache.TryGetValue(language, out var cached))
            return cached;

        var text = ReadPrivacy(language);
        // A missing or unreadable non-English notice falls back to English, and that English text
        // is then cached under the requested language.
        if (text.Length == 0 && language != "en")
            text = ReadPrivacy("en");

        return PrivacyCache[language] = text;
    }

    private static string ReadPrivacy(string language)
    {
        try
        {
            // For "de" this looks up "PelbeVan.privacy.de.md".
            using var stream = typeof(LicenseViewModel).Assembly
                .GetManifestResourceStream("PelbeVan.privacy." + language + ".md");
            if (stream is null) return "";

            using var reader = new StreamReader(stream);
            // Strips bold markers, backticks and "# " heading prefixes for plain-text display,
            // then trims.
            return reader.ReadToEnd().Replace("**", "").Replace("`", "").Replace("# ", "").Trim();
        }
        catch
        {
            // Any read failure yields an empty string, which triggers the English fallback in
            // LoadPrivacy.
            return "";
        }
    }
}
