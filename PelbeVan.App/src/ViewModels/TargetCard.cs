using System.Text.Json;
using System.Text.Json.Serialization;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Live;
using PelbeVan.Core.Localization;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// Display row for one event. Consumers defaults to empty, so ToString adds its segment only when
/// it is set.
/// </summary>
public sealed record EventRow(string When, string Kind, string Duration, string Detail,
	string Key, string Symbol, string Consumers = "")
{
	/// <summary>Ada teks penyerta.</summary>
	public bool HasConsumers => Consumers.Length > 0;

	public override string ToString() =>
		$"{When} · {Kind} · {Duration} · {Detail}" + (HasConsumers ? " · " + Consumers : "");
}

/// <summary>Pilihan popup yang stabil: nilai tetap, bahasa diresolusi saat ditampilkan.</summary>
public sealed record Choice(int Value, string TextKey, object? Arg = null)
{
	/// <summary>
	/// With Arg, TextKey is formatted with it; without Arg, the key is looked up alone.
	/// </summary>
	public string Text => Arg is null ? Loc.T(TextKey) : Loc.F(TextKey, Arg);

	public override string ToString() => Text;
}

/// <summary>
/// Kartu target monitoring, baik Node ISP maupun Router.
/// </summary>
public sealed class TargetCard : ObservableObject
{
	public TargetCard(string address, TargetRole role)
	{
		Address = address;
		Role = role;
	}

	public string Address { get; }

	public TargetRole Role { get; }

	/// <summary>
	/// Judul kartu: router diberi label, target lain cukup alamatnya.
	/// </summary>
	public string Name => Role != TargetRole.Gateway
		? Address
		: Loc.F("Live.RouterTarget", Address);

	/// <summary>
	/// Shows a dash until the first reading is set.
	/// </summary>
	private string _value = "—";

	public string Value
	{
		get => _value;
		set => Set(ref _value, value);
	}

	private string _caption = "";

	public string Caption
	{
		get => _caption;
		set => Set(ref _caption, value);
	}

	private string _stateKey = "Idle";

	/// <summary>
	/// Semantic health key (Idle/NoNetwork/Settling/Degraded/Down/Host/Healthy),
	/// carried alongside <see cref="Caption"/>. Defaults to Idle.
	/// </summary>
	public string StateKey
	{
		get => _stateKey;
		set => Set(ref _stateKey, value);
	}

	/// <summary>
	/// Returns Name, so for router cards it follows the current language.
	/// </summary>
	public override string ToString() => Name;
}
