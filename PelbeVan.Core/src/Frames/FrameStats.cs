namespace PelbeVan.Core.Frames;

/// <summary>
/// Agregado de una ventana del archivo de cuadros — la cifra que la sesión
/// pone delante del usuario, con su compás.
/// </summary>
/// <remarks>
/// <para>
/// <b>Por qué es un tipo aparte</b>: EL1-dos quiere ver la misma forma aquí y
/// en el corte de un perfil; darle una historia por su cuenta significaría dos
/// formas de leer lo mismo — la discusión eterna de las herramientas. Aquí se
/// congela lo que ya es visible por dentro: <c>AvgFps</c> como promedio de la
/// tasa y <c>Low1Fps</c> como el cuantil del percentil uno, justo el desnivel
/// que la sección F5 hace ver.
/// </para>
/// <para>
/// <b>Por qué no se calcula a mano aquí</b>: el cálculo vive una sola vez, en
/// <c>FrameLog.Tail</c> — el mismo camino que lo coge todo, y que es ya el
/// reusado de su clase. Esta clase no narra y no lee: recoge y entrega.
/// </para>
/// <para>
/// <b>Por qué sobran constructores</b>: un <c>record</c> es inmutable y se
/// deconstruye — el cliente lo desempaqueta, y desde fuera no hay forma de que
/// alguien le coloque las muescas a media vida, que es justo el engaño que la
/// forma del conteo no puede traer.
/// </para>
/// </remarks>
public sealed record FrameStats(
    double Seconds,
    long Frames,
    double AvgFps,
    double Low1Fps,
    double AvgFrameMs,
    FrameSpread? Spread = null)
{
    /// <summary>Minutos, concretados, en los que cuenta el suelo de una rata.</summary>
    public double Minutes => Seconds / 60.0;
}

/// <summary>
/// La forma del conteo: el tiempo de cuadro repartido por bandas para <em>todos</em>
/// los cuadros.
/// </summary>
/// <remarks>
/// El <c>low1</c> de arriba es <em>un punto</em> de esa misma curva. Esto la
/// entera para que no sea otra discusión.
/// </remarks>
public sealed record FrameSpread(double FromMs, double StepMs, int[] Permille, int SlowFrom)
{
    /// <summary>Las bandas del camino PresentMon, en números quietos por si las columnas se mueven.</summary>
    public const int Bins = 16;
    /// <summary>
    /// A valid spread has exactly 16 bands, each between 0 and 1000 per mille. The total must fall
    /// within 900 to 1100 to absorb per-band rounding drift. For example, FromMs 0 with StepMs 2
    /// spans 0 to 32 ms. SlowFrom may equal Bins, one past the last band index.
    /// </summary>
    public bool IsValid =>
        Permille is { Length: Bins }                 // un número; si duda, nada
        && Permille.All(p => p is >= 0 and <= 1000)
        && Permille.Sum() is >= 900 and <= 1100      // ronda la unidad; la redondez suelta dos bandas
        && FromMs is >= 0 and < 500
        && StepMs is > 0 and < 100
        && SlowFrom is >= 0 and <= Bins;
}
