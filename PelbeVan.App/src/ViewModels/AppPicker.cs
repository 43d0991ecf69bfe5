using System.IO;
using System.Collections.ObjectModel;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Traffic;
using Microsoft.Win32;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// Picker aplikasi limit: daftar aplikasi + tombol "Pilih app lain…" via file dialog.
/// <see cref="Selected"/> adalah app yang dipakai untuk limit; <see cref="ChosenText"/>
/// teks pilihannya.
/// </summary>
public sealed class AppPicker : ObservableObject
{
	/// <summary>Daftar aplikasi yang bisa dipilih.</summary>
	public ObservableCollection<AppChoice> Apps { get; } = new();

	private AppChoice? _selected;

	public AppPicker()
	{
		BrowseCommand = new RelayCommand(Browse);
	}

	public bool HasApps => Apps.Count > 0;

	public AppChoice? Selected
	{
		get => _selected;
		set { if (Set(ref _selected, value)) OnPropertyChanged(nameof(ChosenText)); }
	}

	public string ChosenText =>
		_selected is { } a ? Loc.F("Limit.ChosenApp", a.Label) : Loc.T("Limit.NoAppChosen");

	public RelayCommand BrowseCommand { get; }

	public void SetApps(IEnumerable<AppChoice> apps)
	{
		// Hanya exe yang valid; dedupe per exe sambil mempertahankan entri pertama.
		var list = apps
			.Where(a => AppLimiter.IsValidExe(a.Exe))
			.GroupBy(a => a.Exe, StringComparer.OrdinalIgnoreCase)
			.Select(g => g.First())
			.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
			.ToList();

		// Jaga pilihan saat ini agar tidak hilang di pembaruan berikutnya.
		var cur = _selected;
		// The current choice is put back at the top even when the new list lacks its exe, so a
		// periodic refresh never drops what the user picked.
		if (cur is not null && !list.Any(a => string.Equals(a.Exe, cur.Exe, StringComparison.OrdinalIgnoreCase)))
			list.Insert(0, cur);

		// Muat ulang daftar hanya saat isinya berubah, supaya pembaruan berkala tidak
		// mereset binding tanpa perlu.
		if (!list.SequenceEqual(Apps))
		{
			Apps.Clear();
			foreach (var a in list) Apps.Add(a);
		}
		// Re-point Selected at the matching item now in Apps. Matching is by exe, ignoring case,
		// so a refreshed label reaches ChosenText.
		if (cur is not null)
			Selected = Apps.FirstOrDefault(a => string.Equals(a.Exe, cur.Exe, StringComparison.OrdinalIgnoreCase));

		// HasApps is computed, and Apps changes do not raise it, so it is raised by hand.
		OnPropertyChanged(nameof(HasApps));
	}

	public void Choose(AppChoice app)
	{
		if (!Apps.Any(a => string.Equals(a.Exe, app.Exe, StringComparison.OrdinalIgnoreCase)))
		{
			Apps.Insert(0, app);
			OnPropertyChanged(nameof(HasApps));
		}
		// First cannot throw here, because the exe was either already present or was just
		// inserted.
		Selected = Apps.First(a => string.Equals(a.Exe, app.Exe, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>Bila diisi, dipakai sebagai pengganti dialog file.</summary>
	internal static Func<string?>? BrowseOverride;

	private void Browse()
	{
		var path = BrowseOverride is { } over ? over() : PickFile();
		if (path is null) return;

		var exe = Path.GetFileName(path);
		// Only the file name is checked. A rejected pick is dropped with no error shown.
		if (!AppLimiter.IsValidExe(exe)) return;

		Choose(new AppChoice(exe, Path.GetFileNameWithoutExtension(exe), LimitList.CleanPath(path)));
	}

	private static string? PickFile()
	{
		var d = new OpenFileDialog
		{
			Filter = $"{Loc.T("Games.ExeFilter")}|*.exe",
			CheckFileExists = true
		};
		// ShowDialog returns bool?, and only an explicit true counts as a pick.
		return d.ShowDialog() == true ? d.FileName : null;
	}

	protected override void OnLanguageChanged()
	{
		// ChosenText is built from Loc, so it must be raised again when the language changes.
		OnPropertyChanged(nameof(ChosenText));
		base.OnLanguageChanged();
	}
}
