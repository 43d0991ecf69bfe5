using PelbeVan.Core.Traffic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelbeVan.Core.Boost.Net;

/// <summary>
/// Débit d'envoi agrégé d'une application. `Exe` est le nom d'exe tel que vu dans le snapshot.
/// </summary>
public sealed record AppRate(string Exe, double SendBps);

/// <summary>
/// Entrées de l'allocateur d'upload, projection pure (aucune I/O) : l'horodatage vient du
/// snapshot, jamais de `DateTime.UtcNow`.
/// </summary>
public sealed record UploadInput(
  DateTime NowUtc, IReadOnlyList<AppRate> Apps, double TotalSendBps)
{
  /// <summary>
  /// Agrège les lignes du snapshot par exe (ordinal, insensible à la casse), en ne retenant
  /// **que** des lignes actives (`!Exited`) d'apps portant un nom **valide**. Ordre des premières
  /// lignes retenues.
  /// </summary>
  public static UploadInput From(TrafficSnapshot snap) =>
    new(snap.TimeUtc,
      snap.Apps.Where(a => !a.Exited && a.App.Kind == AppKind.Program &&
        a.App.ExeName is { } n && AppLimiter.IsValidExe(n))
        .GroupBy(a => a.App.ExeName!, StringComparer.OrdinalIgnoreCase)
        .Select(g => new AppRate(g.Key, g.Sum(x => x.SendBps))).ToList(),
      snap.TotalSendBps);
}

/// <summary>Limite d'upload décidée pour une app, en bits/s.</summary>
public sealed record UploadLimitAction(string Exe, ulong BitsPerSecond);
