using PelbeVan.App.ViewModels;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Localization;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// Editor limit di window Limit: memilih aplikasi dan nilai limit, lalu mengonfirmasinya.
/// Setiap kali ditutup, pilihan editor direset.
/// </summary>
public sealed class LimitEditor : ObservableObject
{
	private readonly Func<AppChoice, ulong, Task> _confirm;
	private bool _open;
	private string _error = "";

	public AppPicker Picker { get; } = new();

	public LimitEditor(
		IEnumerable<ulong> presets,
		ulong min,
		ulong max,
		Func<AppChoice, ulong, Task> confirm)
	{
		_confirm = confirm;
		Rate = new RatePicker(presets, min, max);
		OpenCommand = new RelayCommand(() => Open(null));
		CancelCommand = new RelayCommand(Close);
		ConfirmCommand = new AsyncRelayCommand(ConfirmAsync);

		// Picking a value clears the error.
		Rate.Changed += () => { if (Rate.HasSelection) Error = ""; };

		// Selecting an app clears the error too.
		Picker.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == nameof(AppPicker.Selected) && Picker.Selected is not null)
				Error = "";
		};
	}

	public RatePicker Rate { get; }

	public bool IsOpen
	{
		get => _open;
		private set { if (Set(ref _open, value)) OnPropertyChanged(nameof(IsClosed)); }
	}

	public bool IsClosed => !_open;

	/// <summary>Teks kesalahan editor, kosong bila tidak ada.</summary>
	public string Error
	{
		get => _error;
		private set => Set(ref _error, value);
	}

	public RelayCommand OpenCommand { get; }

	public RelayCommand CancelCommand { get; }

	public AsyncRelayCommand ConfirmCommand { get; }

	/// <summary>Terpicu setiap editor dibuka.</summary>
	public event Action? Opened;

	public void Open(AppChoice? app, ulong? bps = null)
	{
		if (app is not null) Picker.Choose(app);
		if (bps.HasValue) Rate.Select(bps);

		// A stale error is cleared even when an app or value is preset.
		Error = "";
		IsOpen = true;
		Opened?.Invoke();
	}

	/// <summary>
	/// Menutup editor dan membuang seluruh pilihannya.
	/// </summary>
	public void Close()
	{
		IsOpen = false;
		Error = "";
		// Clearing the picker and rate here makes the next Open start empty unless it is given an
		// app or value.
		Picker.Selected = null;
		Rate.Select(null);
	}

	private async Task ConfirmAsync()
	{
		var app = Picker.Selected;
		if (app is null)
		{
			Error = Loc.T("Limit.NeedApp");
			return;
		}
		if (Rate.SelectedBps is not { } bps)
		{
			Error = Loc.T("Limit.NeedValue");
			return;
		}

		// Close runs only after confirm completes. If confirm throws, the editor stays open with
		// its choices and no error text.
		await _confirm(app, bps);
		Close();
	}
}
