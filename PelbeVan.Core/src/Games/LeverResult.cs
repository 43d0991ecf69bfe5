namespace PelbeVan.Core.Games;

/// <summary>
/// Fallout de une palanca — exactamente como el veredicto del motor de
/// arranque (<c>BootResult</c>), pero de la sesión: cada fallo lleva un porqué,
/// y el porqué pasa por el lema entero.
/// </summary>
/// <remarks>
/// <para>
/// <b>Por qué un tipo propio</b>: sin el veredicto, una palanca fallida es
/// silencio. Con él, al usuario se le dice qué faltó y por qué — la promesa de
/// PelbeVan no es "apliqué mil trucos", es "dejé una sesión que puedes
/// explicar".
/// </para>
/// </remarks>
public sealed record LeverResult(string Id, LeverStatus Status, Localization.Text? Reason = null)
{
    /// <summary>
    /// Applied carries no reason, since only the non-success outcomes owe the user an explanation.
    /// </summary>
    public static LeverResult Ok(string id) => new(id, LeverStatus.Applied);
    /// <summary>
    /// Already takes an optional reason, so an "already in place" result can stand with or without
    /// a note.
    /// </summary>
    public static LeverResult Already(string id, Localization.Text? why = null) => new(id, LeverStatus.AlreadyInPlace, why);

    /// <summary>
    /// No <em>aplica</em>: no es un fallo del humano. Es una palanca que se
    /// salta porque <b>este juego ya impone su reloj</b> en ese terreno — el de
    /// Tomb Raider manda la latencia y el tiempo de sistema a su
    /// <c>TRSetDefaultTimeProperties</c> y traga con lo que le pongamos encima,
    /// así que poner nosotros <c>useplatformclock=true</c> sería escribir un
    /// misterio sin que el juego lo cuente nunca.
    /// </summary>
    /// <remarks>
    /// Una <em>salida</em> por separado de <c>Already</c> (ya está en su sitio)
    /// y de <c>Failed</c> (no pudo colocarse): tres historias distintas para el
    /// panel y para el archivo de la sesión.
    /// </remarks>
    public static LeverResult Skip(string id, Localization.Text why)
        => new(id, LeverStatus.NotApplicable, why);
    /// <summary>
    /// Refuse and Skip require a reason, while Fail leaves it optional. A Fail with a null Reason
    /// still records its own status, so it never reads as a silent success.
    /// </summary>
    public static LeverResult Refuse(string id, Localization.Text why) => new(id, LeverStatus.Refused, why);
    public static LeverResult Fail(string id, Localization.Text? why = null) => new(id, LeverStatus.Failed, why);

    /// <summary>
    /// El proceso intervenido ya no existe — y eso <b>no es un fallo</b>.
    /// Lo decide el informe de Windows, no un supuesto: la recapitulación
    /// comprueba que cada palanca se fue limpia, y con un juego de Steam
    /// escribir en el proceso <em>cerrador</em> es el resultado más o menos
    /// inmediato — Steam lanza Tomb Raider y se retira. Antes esto era la misma
    /// letra negra que <c>Failed</c>, y la sesión se declaraba limpia con el
    /// diagnóstico del juego a cero palabras — precisamente la clase de error
    /// que el lema prohíbe.
    /// </summary>
    /// <remarks>
    /// Un <em>éxito</em> con su propia letra, en el mismo trato que
    /// <c>Skip</c>: el archivo cuenta lo que hizo el aire y el panel lo pinta
    /// de blanco, no de negro.
    /// </remarks>
    public static LeverResult Gone(string id) => new(id, LeverStatus.Removed);
}
