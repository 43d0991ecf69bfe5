namespace PelbeVan.Core.Games;

/// <summary>
/// Lo que el motor de sesiones ve del mundo cuando decide qué aplicar — los
/// <em>mismos jueces</em>, los de la prueba a ciegas, alimentados vivo.
/// </summary>
/// <remarks>
/// <para>
/// <b>Por qué los nullables</b>: igual que en la prueba a ciegas, los
/// instrumentos pueden no estar. Sin datos, el estado es <c>null</c> y la
/// palanca <b>se aplica</b>: callar no es prohibir.
/// </para>
/// <para>
/// <b>Por qué no trae el <c>Snapshot</c> entero</b>: aquí no hay corpus, ni
/// muchas muestras, ni ventana — una sesión no se ha tragado el barrido de
/// dentro a fuera, solo el reloj del bucle, y lo que el encargado necesita son
/// dos booleanos y la radiografía del juego. Un recuento de procesos o un P95
/// cacheado no significarían nada en este contexto, y dárselos sería pasar por
/// completo una medición a la que nadie ha puesto piel.
/// </para>
/// </remarks>
public sealed record SessionContext(
    string GameId,
    string GameExe,
    IReadOnlyList<int> GamePids,
    string? GameExePath,
    bool? OnBattery,
    bool IsAdministrator,
    int WindowsBuild);
