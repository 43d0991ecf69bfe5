using PelbeVan.Core.Games;

namespace PelbeVan.Core.Checkup;

/// <summary>
/// Вход для `irm2 region`: одно измерение пинга ко всем серверам отрисовки сразу — один
/// общий контекст (сеть + система), потому что сравнение регионов только между собой валидно
/// в одних условиях: меряя их в разное время, мы перемешиваем разницу серверов с разницей
/// состояния сети/ОС, и сравнение перестаёт быть сравнением серверов. <c>GameName = null</c> —
/// правило из самой консольной утилиты (консоли слишком близки по проводке).
/// </summary>
public sealed record RegionMeasure(string? GameName, IReadOnlyList<RegionResult> Results, DateTimeOffset AtUtc);
