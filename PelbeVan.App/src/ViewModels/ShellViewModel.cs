using System.Collections.ObjectModel;
using PelbeVan.App.Infrastructure;
using PelbeVan.App.Views;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Services;

namespace PelbeVan.App.ViewModels;

/// <summary>Tela de configuração do aplicativo.</summary>
public sealed class SettingsViewModel : ObservableObject, IPage
{
    private readonly ShellViewModel _shell;

    public SettingsViewModel(AppServices services, ShellViewModel shell, LiveViewModel live)
    {
        _shell = shell;
        Live = live;
    }

    /// <summary>Tela ao vivo, cujas opções também aparecem aqui.</summary>
    public LiveViewModel Live { get; }

    /// <summary>Shell — idioma, versão e opções gerais.</summary>
    public ShellViewModel Shell => _shell;

    /// <summary>Ao abrir, recarrega as opções da tela ao vivo.</summary>
    public Task OnShownAsync() => Live.RefreshSettingsAsync();
}

/// <summary>Item da navegação lateral.</summary>
public sealed class NavItem(string titleKey, string glyph, ObservableObject page)
    : ObservableObject
{
    public string Title => Loc.T(titleKey);
    public string Glyph { get; } = glyph;
    public ObservableObject Page { get; } = page;

    public override string ToString() => Title;
}

/// <summary>Item da navegação lateral com várias telas dentro.</summary>
public sealed class NavHub(string titleKey, string glyph, IReadOnlyList<NavItem> pages) : ObservableObject
{
    public string Title => Loc.T(titleKey);
    public string Glyph { get; } = glyph;
    public IReadOnlyList<NavItem> Pages { get; } = pages;
    public bool HasTabs => Pages.Count > 1;

    /// <summary>Última aba aberta neste item — clicar no item retoma de onde parou.</summary>
    public NavItem Last { get; set; }

    public override string ToString() => Title;
}

public sealed class ShellViewModel : ObservableObject
{
    private NavItem _selected;
    private int _busyCount;
    private Text _status = Text.Empty;
    private readonly AppServices _services;
    private bool _windowShown = true;
    private bool _renderPaused;
    private string _updateNotice = "";
    private readonly NavItem _licenseItem;
    private RelayCommand _openAccount;
    private RelayCommand _openSettings;
    private RelayCommand _openUpdate;

    /// <summary>Renderização pausada enquanto a janela está visível.</summary>
    public bool RenderPaused => _renderPaused;

    /// <summary>Avalia a pausa da renderização e propaga para a página da vez e para os
    /// painéis.</summary>
    private void OnRenderGateChanged()
    {
        // Pausing applies only while the window is shown. Once hidden, SuspendLive has already
        // stopped the page and the dashboards, so the gate must not stop them a second time.
        var paused = RenderGate.Paused && _windowShown;
        // Nothing happens unless the state flips, so OnHidden, Suspend and Resume run once per
        // change rather than on every gate event.
        if (paused == _renderPaused) return;
        _renderPaused = paused;

        if (paused)
        {
            (_selected.Page as IPageVisibility)?.OnHidden();
            foreach (var dash in NavItems.Select(n => n.Page).OfType<DashboardViewModel>()) dash.Suspend();
        }
        else
        {
            foreach (var dash in NavItems.Select(n => n.Page).OfType<DashboardViewModel>()) dash.Resume();
            (_selected.Page as IPage)?.OnShownAsync();
        }

        // CurrentPage returns null while paused, so this notification takes the page out of the
        // ContentControl or puts it back.
        OnPropertyChanged(nameof(CurrentPage));
    }

    /// <summary>A janela foi para a bandeja: para de medir.</summary>
    public void SuspendLive()
    {
        _windowShown = false;
        // When rendering is paused, OnRenderGateChanged has already hidden the page, so it is not
        // hidden twice.
        if (!_renderPaused) (_selected.Page as IPageVisibility)?.OnHidden();
        foreach (var dash in NavItems.Select(n => n.Page).OfType<DashboardViewModel>()) dash.Suspend();

        // Com a janela oculta, a pausa da renderização deixa de valer.
        if (_renderPaused)
        {
            _renderPaused = false;
            OnPropertyChanged(nameof(CurrentPage));
        }
    }

    /// <summary>A janela voltou a aparecer: a leitura e a página da vez voltam.</summary>
    public void ResumeLive()
    {
        // Repeated calls are ignored, so dashboards are resumed only once for each SuspendLive.
        if (_windowShown) return;
        _windowShown = true;
        _renderPaused = false;
        foreach (var dash in NavItems.Select(n => n.Page).OfType<DashboardViewModel>()) dash.Resume();
        (_selected.Page as IPage)?.OnShownAsync();
    }

    /// <summary>Abre a tela ao vivo.</summary>
    public void ShowLive() => Selected = NavItems.First(n => n.Page is LiveViewModel);

    public ShellViewModel(AppServices services)
    {
        _services = services;

        NavItems =
        [
            new NavItem("Nav.Dashboard", "\uE80F", new DashboardViewModel(services, this)),
            new NavItem("Nav.Live", "\uE968", new LiveViewModel(services, this)),
            new NavItem("Nav.Apps", "\uE71D", new AppsViewModel(services, this)),
            new NavItem("Nav.Games", "\uE7FC", new GamesViewModel(services, this)),
            new NavItem("Nav.Network", "\uE774", new NetworkViewModel(services, this)),
            new NavItem("Nav.System", "\uE713", new SystemViewModel(services, this)),
            new NavItem("Nav.Backups", "\uE81C", new BackupsViewModel(services, this)),
            new NavItem("Nav.About", "\uE946", new AboutViewModel(services, this)),
        ];

        _licenseItem = new NavItem("Nav.Account", "\uE77B", new LicenseViewModel(services, this));
        // Index 7 is the About item, so Account goes just before it: …, Backups (6), Account (7),
        // About (8).
        NavItems.Insert(7, _licenseItem);
        var playLive = new NavItem("Nav.PlayLive", "\uE7FC", new PlayViewModel(services, this));
        // Index 1 must stay the Live item. Reordering the list above breaks this cast.
        var preferences = new NavItem("Nav.Preferences", "\uE713",
            new SettingsViewModel(services, this, (LiveViewModel)NavItems[1].Page));
        NavItems.Add(playLive);
        NavItems.Add(preferences);

        // Diagnóstico de compatibilidade: uma aba do grupo Computador.
        var pcCheck = new NavItem("Pc.Title", "", new PcCheckViewModel(services, this));
        NavItems.Add(pcCheck);

        // A barra lateral tem pouco espaço e muita opção: cada item principal abre como
        // um submenu com as suas telas. Play abre primeiro, com o jogo ao vivo na dianteira.
        MenuItems =
        [
            new NavHub("Nav.Play", "\uE7FC", [playLive, Get<GamesViewModel>()]),
            new NavHub("Nav.Connection", "\uE701", [Get<DashboardViewModel>(), Get<NetworkViewModel>(), Get<LiveViewModel>()]),
            new NavHub("Nav.Pc", "\uE7F4", [pcCheck, Get<SystemViewModel>()]),
            new NavHub("Nav.Apps", Get<AppsViewModel>().Glyph, [Get<AppsViewModel>()]),
            new NavHub("Nav.BackupsHub", Get<BackupsViewModel>().Glyph, [Get<BackupsViewModel>()]),
        ];

        // Conta e Preferências ficam fixas na base do menu, fora da lista geral.
        SettingsHub = new NavHub("Nav.Settings", "\uE713", [preferences, _licenseItem, Get<AboutViewModel>()]);

        // _selected is never null after this point. CurrentPage, CurrentHub and the page handling
        // in Selected all dereference it.
        _selected = playLive;

        // License changes arrive through Ui.Post before the bound properties are raised.
        _services.License.StatusChanged += (_, _) => Ui.Post(() =>
        {
            // Os comandos só releem CanExecute quando o WPF volta a consultá-los.
            OnPropertyChanged(nameof(LicenseLocked));
            OnPropertyChanged(nameof(LicenseLockText));
            OnPropertyChanged(nameof(LicenseKey));
            OnPropertyChanged(nameof(LicenseText));
            OnPropertyChanged(nameof(LicenseIssue));
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        });

        RenderGate.Changed += OnRenderGateChanged;
    }

    // -------- Idioma --------
    public IReadOnlyList<LanguageOption> LanguageOptions => Languages.All;

    public LanguageOption SelectedLanguage
    {
        // If the current code is not in the list, the first language is shown, so Languages.All
        // must not be empty.
        get => Languages.All.FirstOrDefault(l => l.Code == Loc.Language) ?? Languages.All[0];
        set
        {
            // A null value or the language already in use leaves everything unchanged and saves
            // nothing.
            if (value is null || value.Code == Loc.Language) return;
            Languages.ChangeAndSave(value.Code);
        }
    }

    public bool LicenseLocked => !_services.License.Status.AllowsOptimizations;

    /// <summary>
    /// A block reason takes priority over the status message.
    /// </summary>
    public string LicenseLockText => Loc.F("Shell.LockBanner",
        _services.License.BlockReason ?? Text.Of("Lic.Locked", _services.License.Status.Message));

    /// <summary>"Good"/"Warn"/"Bad" para o CaptionBar.</summary>
    public string LicenseKey => _services.License.Status.State switch
    {
        Core.Licensing.LicenseState.ValidOnline => "Good",
        Core.Licensing.LicenseState.ValidOffline => "Warn",
        _ => "Bad",
    };

    /// <summary>
    /// Offline also counts as an issue, along with every state other than ValidOnline.
    /// </summary>
    public bool LicenseIssue => LicenseKey != "Good";

    public RelayCommand OpenAccountCommand => _openAccount ??= new RelayCommand(ShowAccount);

    /// <summary>Texto do rótulo ao lado do ponto na CaptionBar.</summary>
    public string LicenseText => Loc.T(_services.License.Status.State switch
    {
        Core.Licensing.LicenseState.ValidOnline => "Shell.LicenseActive",
        Core.Licensing.LicenseState.ValidOffline => "Shell.LicenseOffline",
        Core.Licensing.LicenseState.NotSignedIn => "Shell.NotSignedIn",
        _ => "Shell.LicenseInactive",
    });

    public ObservableCollection<NavItem> NavItems { get; }

    public NavItem Selected
    {
        get => _selected;
        set
        {
            // The page being left is captured before Set overwrites _selected.
            var leaving = _selected;
            // Set returns false for the same page, so reselecting it neither hides nor reloads it.
            if (value is not null && Set(ref _selected, value))
            {
                // Se a renderização está pausada, a página da vez já foi escondida.
                if (!_renderPaused) (leaving.Page as IPageVisibility)?.OnHidden();
                // CurrentHub is resolved from the new selection, so Last is stored on the hub the
                // new page belongs to.
                CurrentHub.Last = value;

                OnPropertyChanged(nameof(CurrentPage));
                OnPropertyChanged(nameof(CurrentHub));
                OnPropertyChanged(nameof(SelectedMenu));
                OnPropertyChanged(nameof(SettingsOpen));
                // While paused, the page is shown later by OnRenderGateChanged instead.
                if (!_renderPaused) (value.Page as IPage)?.OnShownAsync();
            }
        }
    }

    /// <summary>Página atual para a ContentControl — null enquanto a renderização está pausada.</summary>
    public object CurrentPage => _renderPaused ? null : _selected.Page;

    /// <summary>Itens principais da barra lateral.</summary>
    public IReadOnlyList<NavHub> MenuItems { get; }

    /// <summary>Conta e Preferências — base do menu, fora da lista geral.</summary>
    public NavHub SettingsHub { get; }

    /// <summary>Todos os itens, principais e do pé, na ordem em que aparecem.</summary>
    public IEnumerable<NavHub> AllHubs => MenuItems.Append(SettingsHub);

    /// <summary>Item da navegação ao qual a tela atual pertence.</summary>
    public NavHub CurrentHub => AllHubs.First(h => h.Pages.Contains(_selected));

    /// <summary>Item principal marcado na barra — null quando a tela atual é do pé do menu.</summary>
    public NavHub SelectedMenu
    {
        // Pages in the footer hub return null, so no main item stays highlighted.
        get => MenuItems.Contains(CurrentHub) ? CurrentHub : null;
        set { if (value is not null) Open(value); }
    }

    /// <summary>Conta e Preferências, na base do menu, estão abertas.</summary>
    public bool SettingsOpen => CurrentHub == SettingsHub;

    /// <summary>A tela do jogo ao vivo.</summary>
    public PlayViewModel Play => (PlayViewModel)NavItems.First(n => n.Page is PlayViewModel).Page;

    public RelayCommand OpenSettingsCommand => _openSettings ??= new RelayCommand(() => Open(SettingsHub));

    /// <summary>Clicar num item principal volta para a última aba que ele teve aberta.</summary>
    public void Open(NavHub hub) => Selected = hub.Last ?? hub.Pages[0];

    // -------- Status bar --------

    public string StatusText => _status.ToString();

    public bool IsBusy => _busyCount > 0;

    /// <summary>Chave da cor do ponto admin: "Good" / "Warn".</summary>
    public string AdminKey => IsAdmin ? "Good" : "Warn";
    public string WindowsText => _services.Facts.WindowsName;

    public bool IsAdmin => _services.Facts.IsAdministrator;

    public string AdminText => Loc.T(IsAdmin ? "Shell.Admin" : "Shell.ReadOnly");

    /// <summary>
    /// This gives three parts, such as 2.4.1. "1.0.0" is used when the assembly has no version.
    /// </summary>
    public string VersionText => Loc.F("Shell.Version",
        typeof(ShellViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    public void Status(Text text)
    {
        _status = text;
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>Alguma tela mudou o estado que outras mostram — disparado com
    /// NotifyChanged.</summary>
    public event Action StateChanged;

    public void NotifyChanged() => StateChanged?.Invoke();

    // -------- Atualização --------

    /// <summary>Aviso de versão nova encontrada na checagem de início.</summary>
    public string UpdateNotice { get => _updateNotice; private set { if (Set(ref _updateNotice, value)) OnPropertyChanged(nameof(HasUpdateNotice)); } }

    public bool HasUpdateNotice => _updateNotice.Length > 0;

    public RelayCommand OpenUpdateCommand => _openUpdate ??= new RelayCommand(() =>
        Selected = NavItems.First(n => n.Page is AboutViewModel));

    public async Task CheckUpdatesAtStartupAsync()
    {
        if (!_services.Settings.CheckUpdatesAtStartup) return;
        // A null result means no newer version was found, and the notice stays empty.
        var found = await ((AboutViewModel)NavItems.First(n => n.Page is AboutViewModel).Page).CheckForUpdatesAsync(true);
        if (found is not null)
            UpdateNotice = Loc.F("Update.SidebarNotice", found.Version.ToString(3));
    }

    public void ShowAccount() => Selected = _licenseItem;

    public async Task RunBusyAsync(Text busyText, Func<Task> work)
    {
        // This is a counter, not a flag, so overlapping jobs keep IsBusy true until the last one
        // ends. With two running the count is 2, and after one finishes it is 1 and IsBusy is
        // still true.
        _busyCount++;
        OnPropertyChanged(nameof(IsBusy));
        // The status is not reset in finally. The work is expected to leave its own closing
        // status.
        Status(busyText);

        // An exception still restores the count and then propagates to the caller.
        try { await work(); }
        finally
        {
            _busyCount--;
            OnPropertyChanged(nameof(IsBusy));
        }
    }

    /// <summary>Roda junto com a janela: abre a página inicial, mostra o estado da
    /// licença e checa atualizações.</summary>
    public async Task InitializeAsync()
    {
        // Sem ativação nenhuma, a licença é o que o usuário é chamado a resolver.
        if (!_services.License.HasLocalActivation)
            Selected = _licenseItem;
        else if (_selected.Page is IPage page)
            await page.OnShownAsync();

        // Without an activation the account page is already open, so the message is shown only to
        // activated users.
        if (!_services.License.Status.AllowsOptimizations && _services.License.HasLocalActivation)
            Status(_services.License.Status.Message);

        await CheckUpdatesAtStartupAsync();
    }

    private NavItem Get<T>() => NavItems.First(n => n.Page is T);
}


public sealed class SystemViewModel : ObservableObject, IPage
{
    private readonly AppServices _s;
    private readonly ShellViewModel _shell;
    private bool _consent;
    private bool _rebootNeeded;
    private bool _restorePointFirst = true;

    public ObservableCollection<Text> Log { get; } = [];

    public SystemViewModel(AppServices services, ShellViewModel shell)
    {
        _s = services;
        _shell = shell;

        Group = new TweakGroup(services, TweakCategory.System);
        // Pending selections change Apply's CanExecute, so WPF is asked to query it again.
        Group.PendingChanged += () => System.Windows.Input.CommandManager.InvalidateRequerySuggested();

        // A locked license blocks Apply only when something would be turned on. Pending reverts
        // alone can still be applied.
        ApplyCommand = new AsyncRelayCommand(ApplyAsync,
            () => Consent && Group.HasPending && _shell.IsAdmin &&
                  !(_shell.LicenseLocked && Group.HasPendingApply));
        RecommendedCommand = new RelayCommand(Group.SelectRecommended, () => Consent);
        ResetSelectionCommand = new RelayCommand(Group.ResetSelection);
        RestorePointCommand = new AsyncRelayCommand(RestorePointAsync,
            () => Consent && _shell.IsAdmin);

        // Outra tela mudou o estado: a tela atualiza.
        _shell.StateChanged += () => _ = OnShownAsync();
    }

    protected override void OnLanguageChanged()
    {
        // As linhas do log são Text; readicioná-las faz a lista mostrar cada uma no
        // idioma novo sem apagar o que aconteceu.
        var lines = Log.ToList();
        Log.Clear();
        foreach (var line in lines) Log.Add(line);
        base.OnLanguageChanged();
    }

    public TweakGroup Group { get; }
    public ShellViewModel Shell => _shell;

    public AsyncRelayCommand ApplyCommand { get; }
    public RelayCommand RecommendedCommand { get; }
    public RelayCommand ResetSelectionCommand { get; }
    public AsyncRelayCommand RestorePointCommand { get; }

    public bool Consent
    {
        get => _consent;
        set
        {
            // An unchanged value skips saving and requerying.
            if (!Set(ref _consent, value)) return;
            _s.Tweaks.SystemConsent = value;
            // Withdrawing consent also drops any pending selection.
            if (!value) Group.ResetSelection();
            OnPropertyChanged(nameof(Locked));
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool Locked => !_consent;

    public bool RestorePointFirst { get => _restorePointFirst; set => Set(ref _restorePointFirst, value); }
    public bool RebootNeeded { get => _rebootNeeded; private set => Set(ref _rebootNeeded, value); }
    public bool HasLog => Log.Count > 0;

    /// <summary>Recarrega o estado atual dos ajustes ao abrir a página.</summary>
    public Task OnShownAsync() => Group.RefreshAsync();

    private void AddLog(IEnumerable<Text> lines)
    {
        foreach (var line in lines) Log.Add(line);
        while (Log.Count > 40) Log.RemoveAt(0);
        OnPropertyChanged(nameof(HasLog));
    }

    public RecapContent BuildRecap()
    {
        var sections = new List<RecapSection>();

        // Pending and on means it will be applied, while pending and off means it will be
        // reverted. Items that need a reboot are labelled as such.
        var enable = Group.Items.Where(i => i.IsPending && i.IsOn)
            .Select(i => i.NeedsReboot ? Loc.F("Sys.RecapRebootItem", i.Title) : i.Title).ToList();
        var revert = Group.Items.Where(i => i.IsPending && !i.IsOn).Select(i => i.Title).ToList();

        if (enable.Count > 0) sections.Add(new RecapSection(Loc.T("Sys.RecapApply"), enable));
        if (revert.Count > 0) sections.Add(new RecapSection(Loc.T("Sys.RecapRevert"), revert));
        // This matches the condition in ApplyAsync: a restore point is listed only when something
        // will be turned on.
        if (RestorePointFirst && enable.Count > 0)
            sections.Add(new RecapSection(Loc.T("Sys.RecapBefore"), [Loc.T("Sys.RecapRestorePoint")]));

        return new RecapContent(Loc.T("Sys.RecapTitle"), Loc.T("Sys.RecapIntro"), sections,
            Loc.T("Sys.RecapUndo"), Loc.T("Common.Apply"));
    }

    private async Task ApplyAsync()
    {
        // O usuário lê o resumo do que vai mudar antes de aplicar.
        if (!Dialogs.Recap(BuildRecap()))
        {
            // Cancelling changes nothing and reports only through the status line.
            _shell.Status(Text.Of("Sys.RecapCancelled"));
            return;
        }

        await _shell.RunBusyAsync(Text.Of("Sys.Applying"), async () =>
        {
            // Ponto de restauração só quando algum ajuste vai ser ligado.
            if (RestorePointFirst &&
                Group.Items.Any(i => i.IsPending && i.IsOn))
            {
                _shell.Status(Text.Of("Sys.CreatingRestorePoint"));
                // Restore point creation runs on the thread pool. Its messages are logged before
                // the tweaks are applied.
                AddLog((await Task.Run(() => _s.Tweaks.CreateRestorePointAsync())).Messages);
            }

            // Progress<T> captures the current SynchronizationContext, so status reports come back
            // on the thread that created it.
            var result = await Group.ApplyPendingAsync(new Progress<Text>(_shell.Status), true);
            AddLog(result.Messages);
            // This only ever sets the flag to true, so a reboot hint from an earlier apply stays
            // visible.
            if (result.RebootRecommended) RebootNeeded = true;
            _shell.Status(Text.Of(result.Success
                ? result.RebootRecommended ? "Sys.DoneReboot" : "Sys.Updated"
                : "Sys.SomeFailed"));
            // This raises StateChanged, so other screens and this one reload their state after
            // applying.
            _shell.NotifyChanged();
        });
    }

    private async Task RestorePointAsync()
    {
        await _shell.RunBusyAsync(Text.Of("Sys.CreatingRestorePoint"), async () =>
        {
            var r = await Task.Run(() => _s.Tweaks.CreateRestorePointAsync());
            AddLog(r.Messages);
            // The first message becomes the status, or the status is cleared when there are no
            // messages.
            _shell.Status(r.Messages.FirstOrDefault() ?? Text.Empty);
        });
    }
}
