using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Tweaks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PelbeVan.Core.Boost.Net;

/// <summary>
/// Batchs PowerShell bornés (pas par app). La liste des policies présentes est lue une fois :
/// &lt;c&gt;$have = @(Get-NetQosPolicy -PolicyStore ActiveStore | ForEach-Object {$_.Name})&lt;/c&gt;
/// (le cast @(…) garde un tableau même pour un seul élément).
/// </summary>
public static class QosBatch
{
  /// <summary>Noms de policy PelbeVan : préfixe + suffixe hexadécimal strict ; jamais vide.</summary>
  private static readonly Regex NamePattern =
    new(@"^pelbevan-(auto-|dscp-)?[0-9a-f]{12}$", RegexOptions.Compiled);

  public static bool IsValidName(string? name) => name is not null && NamePattern.IsMatch(name);

  /// <summary>Nom canonique d'une app : préfixe + suffixe du SHA256 de son exe normalisé.</summary>
  public static string NameFor(string prefix, string exe) =>
    prefix + Convert.ToHexString(
      SHA256.HashData(Encoding.UTF8.GetBytes(exe.Trim().ToLowerInvariant())))[..12].ToLowerInvariant();

  /// <summary>
  /// A throttle must lie between 256,000 and 10,000,000,000 bits/s and comes without DSCP; without
  /// a throttle, DSCP must be set and at most 63.
  /// </summary>
  private static bool IsValid(QosPolicySpec s) =>
    IsValidName(s.Name) && Traffic.AppLimiter.IsValidExe(s.Exe) &&
    (s.ThrottleBps is { } bps
      ? bps >= Traffic.AppLimiter.MinBitsPerSecond && bps <= Traffic.AppLimiter.MaxBitsPerSecond && s.Dscp is null
      : s.Dscp is <= 63);

  /// <summary>
  /// Script de création idempotent, sous-ensemble invalide ignoré.
  /// Une policy déjà présente est retirée (`Remove-NetQosPolicy`) puis recréée
  /// (`New-NetQosPolicy`) dans ActiveStore. Une création qui échoue est absente du résultat.
  /// </summary>
  public static string CreateScript(IEnumerable<QosPolicySpec> specs)
  {
    // $have is read once, before any call. Each call catches its own error and prints a ko line,
    // so one failure does not stop the batch.
    var sb = new StringBuilder(
      "$have = @(Get-NetQosPolicy -PolicyStore ActiveStore | ForEach-Object { $_.Name }); " +
      "function BradazaQos($n, $e, $t, $d) { try { if ($have -contains $n) { " +
      "Remove-NetQosPolicy -Name $n -PolicyStore ActiveStore -Confirm:$false -ErrorAction Stop }; " +
      "if ($t -gt 0) { New-NetQosPolicy -Name $n -AppPathNameMatchCondition $e -ThrottleRateActionBitsPerSecond $t -PolicyStore ActiveStore -ErrorAction Stop | Out-Null } " +
      "else { New-NetQosPolicy -Name $n -AppPathNameMatchCondition $e -DSCPAction $d -NetworkProfile All -PolicyStore ActiveStore -ErrorAction Stop | Out-Null }; " +
      "'pelbevan-ok ' + $n } catch { 'pelbevan-ko ' + $n } }");
    // Invalid specs are dropped without a line in the output. A missing throttle is passed as 0,
    // which sends the script to the DSCP branch.
    foreach (var s in specs.Where(IsValid))
      sb.Append("; BradazaQos ").Append(Ps.Q(s.Name)).Append(' ').Append(Ps.Q(s.Exe)).Append(' ')
        .Append(s.ThrottleBps ?? 0).Append(' ').Append(s.Dscp ?? 0);
    return sb.ToString();
  }

  /// <summary>Noms effectivement créés lus dans la sortie.</summary>
  public static IReadOnlySet<string> ParseCreated(ShellResult r) =>
    Lines(r.Output).Where(l => l.StartsWith("pelbevan-ok ", StringComparison.Ordinal))
      .Select(l => l[12..].Trim()).Where(IsValidName).ToHashSet();

  /// <summary>Script de suppression par noms persistés, marqueur de constat + policies restantes.</summary>
  public static string RemoveScript(IEnumerable<string> names)
  {
    var list = names.Where(IsValidName).Distinct().ToList();
    // An empty list still yields @(), so nothing matches and only the check runs.
    var arr = "@(" + (list.Count == 0 ? "" : string.Join(",", list.Select(Ps.Q))) + ")";
    // The marker is printed only after the leftover query; the final throw makes the shell fail
    // whenever a policy remains.
    return $"$n = {arr}; foreach ($x in @(Get-NetQosPolicy -PolicyStore ActiveStore | " +
      "Where-Object { $n -contains $_.Name })) { try { Remove-NetQosPolicy -Name $x.Name -PolicyStore ActiveStore -Confirm:$false -ErrorAction Stop } catch { } }; " +
      "$left = @(Get-NetQosPolicy -PolicyStore ActiveStore | Where-Object { $n -contains $_.Name } | ForEach-Object { $_.Name }); " +
      "'pelbevan-checked'; foreach ($l in $left) { 'pelbevan-left ' + $l }; " +
      "if ($left.Count -gt 0) { throw ('PelbeVan: QoS policy still present: ' + ($left -join ', ')) }";
  }

  /// <summary>
  /// Suppression de tout ce qui porte un préfixe de levier PelbeVan dans ActiveStore.
  /// Idempotent : déjà absent = réussite.
  /// </summary>
  public static string RemoveByPrefixScript(string prefix)
  {
    // Only the two fixed prefixes are accepted, so the wildcard below never reaches past an
    // PelbeVan lever.
    if (prefix != "pelbevan-auto-" && prefix != "pelbevan-dscp-")
      throw new ArgumentException(nameof(prefix));  // jamais de pattern libre
    var pattern = Ps.Q(prefix + "*");
    return $"foreach ($x in @(Get-NetQosPolicy -PolicyStore ActiveStore | Where-Object {{ $_.Name -like {pattern} }})) " +
      "{ try { Remove-NetQosPolicy -Name $x.Name -PolicyStore ActiveStore -Confirm:$false -ErrorAction Stop } catch { } }; " +
      $"$left = @(Get-NetQosPolicy -PolicyStore ActiveStore | Where-Object {{ $_.Name -like {pattern} }} | ForEach-Object {{ $_.Name }}); " +
      "'pelbevan-checked'; foreach ($l in $left) { 'pelbevan-left ' + $l }; " +
      "if ($left.Count -gt 0) { throw ('PelbeVan: QoS policy still present: ' + ($left -join ', ')) }";
  }

  /// <summary>
  /// Résolution honnête de la suppression : un échec du shell n'efface jamais silencieusement les
  /// policies encore présentes — l'appelant les garde pour la prochaine tentative.
  /// </summary>
  public static QosRemoveOutcome ParseRemoved(ShellResult r, IEnumerable<string> names)
  {
    var wanted = names.Where(IsValidName).ToHashSet();
    if (r.Ok) return new QosRemoveOutcome(wanted, new HashSet<string>(), "");
    var lines = Lines(r.Output).ToList();
    // No marker means the script stopped before the check: nothing is counted removed and every
    // name is kept for retry.
    if (!lines.Contains("pelbevan-checked"))
      return new QosRemoveOutcome(new HashSet<string>(), wanted, r.ErrorSummary);
    var left = lines
      .Where(l => l.StartsWith("pelbevan-left ", StringComparison.Ordinal))
      .Select(l => l["pelbevan-left ".Length..].Trim()).ToHashSet();
    return new QosRemoveOutcome(
      wanted.Where(n => !left.Contains(n)).ToHashSet(),
      wanted.Where(left.Contains).ToHashSet(),
      r.ErrorSummary);
  }

  /// <summary>
  /// CR is stripped and blank lines dropped so markers compare exactly after a Windows line ending.
  /// </summary>
  private static IEnumerable<string> Lines(string? s) =>
    (s ?? "").Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
}
