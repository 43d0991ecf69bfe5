/*
 * Keeps one table row per limited exe and mirrors a caller-supplied list of wanted rows onto an
 * observable collection. Sync drops rows whose exe is no longer wanted, inserts or moves rows into
 * the wanted order, and pushes fresh values into each row through Update. Exe matching ignores
 * case everywhere. Toggle and remove work is delegated to the callbacks given at construction.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using PelbeVan.App.ViewModels;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Traffic;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// Satu baris tabel limit: nama aplikasi, nilai limit, dan status aktif atau tidak.
/// </summary>
public sealed class LimitRowViewModel : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// An empty property name notifies every property at once, so derived texts like Detail,
	/// ValueText, StateText and ToggleName refresh together.
	/// </summary>
	private void Raise() =>
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

	public LimitRowViewModel(string exe, Func<LimitRowViewModel, Task> toggle,
		Func<LimitRowViewModel, Task> remove)
	{
		Exe = exe;
		Name = exe;
		ToggleCommand = new AsyncRelayCommand(async () =>
		{
			// Raising in finally refreshes the row even when the toggle callback throws.
			try { await toggle(this); }
			finally { Raise(); }
		});
		RemoveCommand = new AsyncRelayCommand(() => remove(this));
	}

	public string Exe { get; }

	public string Name { get; private set; }

	public string? ImagePath { get; private set; }

	public string Detail =>
		string.Equals(Name, Exe, StringComparison.OrdinalIgnoreCase) ? "" : Exe;

	public System.Windows.Media.ImageSource? Icon => AppIcons.For(ImagePath);

	public bool HasIcon => Icon is not null;

	public ulong Bps { get; private set; }

	public string ValueText => LimitRate.Of(Bps).ToString();

	public bool IsOn { get; private set; }

	public string StateText => Loc.T(IsOn ? "Limit.On" : "Limit.Off");

	public string ToggleName => Loc.F("Limit.ToggleName", Name, ValueText, StateText);

	public string RemoveName => Loc.F("Limit.RemoveName", Name);

	public AsyncRelayCommand ToggleCommand { get; }

	public AsyncRelayCommand RemoveCommand { get; }

	public string PcText { get; private set; } = "";

	/// <summary>
	/// Diff minimal: menyelaraskan baris dengan hapus, sisip, dan pindah seperlunya.
	/// </summary>
	public static void Sync(ObservableCollection<LimitRowViewModel> rows,
		IReadOnlyList<(string Exe, string Name, string? ImagePath, ulong Bps, bool IsOn, string PcText)> wanted,
		Func<string, LimitRowViewModel> create)
	{
		// Walking backwards keeps the indices not yet checked valid after each RemoveAt.
		for (var i = rows.Count - 1; i >= 0; i--)
			if (!wanted.Any(w => string.Equals(w.Exe, rows[i].Exe, StringComparison.OrdinalIgnoreCase)))
				rows.RemoveAt(i);

		for (var pos = 0; pos < wanted.Count; pos++)
		{
			var w = wanted[pos];
			var row = rows.FirstOrDefault(r => string.Equals(r.Exe, w.Exe, StringComparison.OrdinalIgnoreCase));
			if (row is null)
			{
				row = create(w.Exe);
				rows.Insert(Math.Min(pos, rows.Count), row);	// Insert throws beyond Count.
			}
			else if (rows.IndexOf(row) != pos)
			{
				// Example: rows [B, A] with wanted [A, B]; at pos 0, A sits at index 1, so Move(1,
				// 0) gives [A, B], and B already sits at pos 1.
				rows.Move(rows.IndexOf(row), pos);
			}
			// Always pushed: a changed value or name with the same exe must reach the
			// visible row.
			row.Update(w.Name, w.ImagePath, w.Bps, w.IsOn, w.PcText);
		}
	}

	public void Update(string name, string? imagePath, ulong bps, bool isOn, string pcText)
	{
		// A blank name falls back to the exe, which also makes Detail empty.
		Name = string.IsNullOrWhiteSpace(name) ? Exe : name;
		ImagePath = imagePath;
		Bps = bps;
		IsOn = isOn;
		PcText = pcText;
		Raise();
	}

	public override string ToString() => $"{Name} · {ValueText} · {StateText} · {PcText}";
}
