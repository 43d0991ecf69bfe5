using System.Collections.Generic;

namespace PelbeVan.Core.Boost.Net;

/// <summary>Résultat d'un batch de suppression de policies.</summary>
public sealed record QosRemoveOutcome(
    IReadOnlySet<string> Removed, IReadOnlySet<string> NotRemoved, string Error);
