/*
 * Derives column spans from water lighting events, and edits those events. LevelAt resolves a
 * row's level at a column by taking the latest event at or before it, and Busy, HeavyWater, UpAt
 * and Cut all read levels through it. Overlaps tests a candidate span against any of the returned
 * span lists, with inclusive ends. Cut rewrites the sweep rows of a caller's mutable list in place
 * and re-sorts it. ChorusBusy works from chorus blocks rather than water events: it widens each
 * block by ReturnHomeCols and shifts it by an offset into water columns.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// Estado de las barras ACTIVAS en cada columna de la coreografía.
/// Antes estaba copiado (barrido con retorno a casa) dentro de cada renderer
/// (WaterRenderer y el renderer del sintetizador interno): cambiar el transporte de
/// una viñeta no podía cambiar el agua. Ahora los renderers llaman a estas funciones
/// y el espectador las comprueba contra la misma línea de tiempo.
/// </summary>
public static class SweepsGuard
{
    // Las dos barras independientes. Así se llaman en la timeline (water.json) y así
    // la UI las ofrece como unidades «Sweeps -> A» y «Sweeps -> B».
    static readonly string[] Rows = { "Sweeps -> A", "Sweeps -> B" };

    /// <summary>
    /// Columnas extra de «retorno a casa» que en Max Pro se dibujan fuera de la cortina.
    /// Son una hipótesis, y este valor se midió sobre DOS JSON distintos
    /// (passage-strip-iter2.json y passage-strip-full-pro.json), sospechosamente iguales.
    /// Es la pieza menos firme del cálculo.
    ///
    /// A diferencia de la cortina, las barras sí invaden los fondos: aparecen reflejadas
    /// (flipPlayer) al otro lado del escenario, en columnas ~200 a peor tiempo antes de la
    /// entrada de letras. En el 3x por eso reservamos toda la franja y dejamos una ventana
    /// de no-Sweeps de más por la izquierda.
    /// </summary>
    public const int ReturnHomeCols = 10;

    // ======================================================================
    // Estado

    // Nivel de UNA barra (etiquetada «Sweeps -> A» o «Sweeps -> B») en una columna:
    // el nivel del evento con la última columna menor o igual.
    static int LevelAt(List<WaterEvent> rowEvents, int col)
    {
        // Starting at 0 means an empty list, or a column before every event of the row, reads as
        // off. Because best starts at int.MinValue, the first qualifying event always wins the
        // first comparison.
        var level = 0;
        var best = int.MinValue;
        foreach (var e in rowEvents)
        {
            // The list need not be sorted, because the scan keeps the largest column that is not
            // past col. With >=, a later event at the same column overrides an earlier one.
            // Example: events (3, level 2) and (7, level 0) give 2 at column 5, 0 at column 8 and
            // 0 at column 2.
            if (e.Col <= col && e.Col >= best)
            {
                best = e.Col;
                level = e.Level;
            }
        }

        return level;
    }

    // ======================================================================
    // Barrido

    /// <summary>
    /// Tramos [A,B] que las barras ocupan mientras barren. Son los que no se pueden
    /// superponer con sí mismos ni con una cortina. Un barrido seguido de otra barrida
    /// arranca nada más terminar el anterior (fin+1): se funden en un solo tramo.
    /// </summary>
    public static List<(int From, int To)> Busy(IEnumerable<WaterEvent> events, int totalCols)
    {
        // Only the two sweep rows count. With none of them, the result is empty whatever totalCols
        // is.
        var rows = events.Where(e => Rows.Contains(e.Row)).ToList();
        var spans = new List<(int From, int To)>();
        if (rows.Count == 0)
            return spans;

        var a = rows.Where(e => e.Row == Rows[0]).OrderBy(e => e.Col).ToList();
        var b = rows.Where(e => e.Row == Rows[1]).OrderBy(e => e.Col).ToList();

        int? from = null;
        // Levels change only at event columns, so visiting each distinct event column in ascending
        // order finds every on/off edge. Example: A on at 10 and off at 20, with B on at 15 and
        // off at 30, is active at 10, 15 and 20 and inactive at 30. That gives one span, (10, 29).
        foreach (var col in rows.Select(e => e.Col).Distinct().OrderBy(c => c))
        {
            var active = LevelAt(a, col) > 0 || LevelAt(b, col) > 0;
            if (active && from == null)
            {
                from = col;
            }
            else if (!active && from != null)
            {
                // The span ends on the column before the first one where both bars are dark, so
                // its ends are inclusive.
                spans.Add((from.Value, col - 1));
                from = null;
            }
        }

        // A bar still lit after its last event runs to the last column. Math.Max keeps the span
        // non-empty when from is at or past totalCols - 1.
        if (from != null)
            spans.Add((from.Value, Math.Max(from.Value, totalCols - 1))); // termina dentro de la canción, así que no hay cola

        return spans;
    }

    /// <summary>
    /// La franja local de DOS unidades que el juego dibuja en modo extendido del mismo
    /// signo. Hay que diferenciarla del cambio de escenario (<see cref="Busy"/>): ambas
    /// piden separación, pero tienen orígenes distintos y viven como excepciones aparte.
    /// </summary>
    /// <param name="minUnits">En cuántas unidades suele mostrarse el choque como «modo extendido».</param>
    /// <param name="minCols">
    /// DOS CORTES, y no es casualidad. Un efecto corto —fade, paleta de letra— solo
    /// ilumina a su unidad en la columna de inicio; si acaba en el mismo golpe, ahí no
    /// queda nadie y sin corte vuelve a entrar a cubrir los huecos, y parecía coralizar
    /// a toda hora aunque el montaje fuera sano. Pero Dance para: el juego lo dibuja en
    /// dos o tres unidades durante toda la danza y en ese caso es real. Cortar esa
    /// franja por columnas, y no por segundos, devolvía la media a 0,85 s. Así que lo que
    /// se descarta son choques muy breves —éstos (1–2 columnas) y los alargamientos a
    /// dieciséisavos, que se quedan en 4–6 columnas sin haber visto ventana— y se mantiene
    /// la danza (34 columnas), la franja de la estrofa entera (96) y la continuidad entre
    /// paletas. Medido: 37 casos de 66, incluida la franja canónica.
    /// </param>
    public static List<(int From, int To)> HeavyWater(IEnumerable<WaterEvent> events, int totalCols, int minUnits = 4, int minCols = 20)
    {
        // Sweeps NO cuenta como unidad del fondo: es otro efecto (las barras) y el del
        // espectador lo choca con todo.
        var byRow = events
            .Where(e => WaterPlanner.UnitIdOfRow(e.Row) is { } u && u != "Sw")
            .GroupBy(e => e.Row)
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Col).ToList());
        var spans = new List<(int From, int To)>();
        // This exit counts rows, not units, so several rows of one unit can pass it and still
        // never reach minUnits below.
        if (byRow.Count < minUnits)
            return spans;

        var bounds = byRow.Values.SelectMany(l => l).Select(e => e.Col).Distinct().OrderBy(c => c).ToList();
        int? from = null;
        // The extra pass with i == bounds.Count uses totalCols as a sentinel column with zero
        // units, which closes a span still open after the last event.
        for (var i = 0; i <= bounds.Count; i++)
        {
            var col = i < bounds.Count ? bounds[i] : totalCols;
            // Rows are mapped to their unit id and de-duplicated, so two lit rows of the same unit
            // count once toward minUnits.
            var units = i < bounds.Count
                ? byRow.Where(r => LevelAt(r.Value, col) > 0).Select(r => WaterPlanner.UnitIdOfRow(r.Key)).Distinct().Count()
                : 0;
            if (units >= minUnits && from == null)
            {
                from = col;
            }
            else if (units < minUnits && from != null)
            {
                // Short runs are dropped, not kept. Example with minCols 20: four units lit from
                // 40 until one goes dark at 70 gives 70 - 40 = 30 and the span (40, 69). If the
                // unit goes dark at 55, the 15 columns are discarded.
                if (col - from.Value >= minCols)
                    spans.Add((from.Value, col - 1));
                from = null;
            }
        }

        return spans;
    }

    /// <summary>Hay alguna barra de Sweeps encendida en esta columna.</summary>
    public static bool UpAt(IEnumerable<WaterEvent> events, int col)
    {
        // The input is materialised once because each row filters it again.
        var list = events.ToList();
        return Rows.Any(row => LevelAt(list.Where(e => e.Row == row).OrderBy(e => e.Col).ToList(), col) > 0);
    }

    /// <summary>
    /// Both ends are inclusive. A span (10, 20) overlaps a candidate from 20 to 25, while a
    /// candidate starting at 21 does not.
    /// </summary>
    public static bool Overlaps(IReadOnlyList<(int From, int To)> spans, int from, int to) =>
        spans.Any(s => from <= s.To && to >= s.From);

    /// <summary>
    /// Recorta el tramo [from,to] de eventos de agua sin estirar el nivel
    /// de luz de las columnas de alrededor: cada barra se apaga al comienzo del tramo
    /// y recupera al salir de él el nivel que ya tenía allí.
    /// </summary>
    public static void Cut(List<WaterEvent> events, int from, int to)
    {
        foreach (var row in Rows)
        {
            var rowEvents = events.Where(e => e.Row == row).ToList();
            if (rowEvents.Count == 0)
                continue;

            // Both levels are read before anything is removed, so levelAfter still reflects events
            // inside the span. A bar switched on within [from, to] is therefore restored at to +
            // 1.
            var levelBefore = LevelAt(rowEvents, from - 1);
            var levelAfter = LevelAt(rowEvents, to + 1);
            // An event exactly at to + 1 survives the removal and already sets the level there, so
            // no second event is added for that column.
            var hasEventAfter = rowEvents.Any(e => e.Col == to + 1);

            events.RemoveAll(e => e.Row == row && e.Col >= from && e.Col <= to);

            // Removal covers from itself, so this zero event is the only one left at from. Without
            // it, the level from before the span would stretch across the cut. Example: A on at 5
            // with level 3 and off at 30, cut from 10 to 20, adds (A, 10, 0) and (A, 21, 3). A is
            // then lit from 5 to 9 and from 21 to 29.
            if (levelBefore > 0)
                events.Add(new WaterEvent(row, from, 0));

            if (levelAfter > 0 && !hasEventAfter)
                events.Add(new WaterEvent(row, to + 1, levelAfter));
        }

        // Added events were appended at the end of the list. Sorting by column, then by ordinal
        // row name within a column, restores column order for callers.
        events.Sort((x, y) => x.Col == y.Col
            ? string.CompareOrdinal(x.Row, y.Row)
            : x.Col.CompareTo(y.Col));
    }

    /// <summary>
    /// Tramos que el coro ya tiene elegidos: rod + el retorno a casa de cada elección que
    /// cae aquí. El coro nace antes que el agua y en Max Pro el agua no cruza un palco
    /// ocupado; y lo que hay que respetar es CUÁNDO se ve el palco, no cuándo empieza —la
    /// colocación es inocua hasta que entra la luz. Una elección empieza pronto (con el
    /// relleno) pero ocupa el palco durante todo el cierre, así que se evalúa el fin.
    /// </summary>
    public static List<(int From, int To)> ChorusBusy(IEnumerable<ZALNOLIN.Core.AdvancedSweeps.AdvancedSweepBlock> blocks,
        bool replacingInside, int first, int last, int offset = 0)
    {
        // Aquí van los tramos en coordenadas del agua (cortar a from-1 equivale a mirar
        // si el fin del rod cae en from-1). `offset` desplaza un rod que va a quedarse
        // sin coro —el poder y el abierta pierden el cruce y el abierta se adelanta un
        // tiempo de negra— para que la recolocación de Sweeps vea su tramo real y no
        // el del set suelto: si no, se quitaba por movido un barrido que nunca lo pisó.
        var busy = new List<(int From, int To)>();
        // A null block sequence is treated as empty and yields an empty list.
        foreach (var block in blocks ?? [])
        {
            // Lo que nosotros hemos metido (o lo que el agua acaba de mover) no bloquea
            // nada: pisarlo es justo la recolocación que hay que hacer.
            if (replacingInside && block.StartCol >= first && block.EndCol <= last)
                continue;
            // A block is kept when its span, widened by ReturnHomeCols, reaches into [first,
            // last]. One that ends, return included, before first, or starts after last, cannot
            // block the window.
            if (block.EndCol + ReturnHomeCols < first || block.StartCol > last)
                continue;
            // After the shift, the start is clamped at 0 but the end is not. Example: a block from
            // 100 to 140 with offset 4 and a window from 120 to 200 gives (96, 146).
            busy.Add((Math.Max(0, block.StartCol - offset), block.EndCol + ReturnHomeCols - offset));
        }

        return busy;
    }
}

/// <summary>Luz sin haber llegado al blanco: el contraste con el que se nota la pausa.</summary>
internal sealed record SceneChange(int Col, SceneKind Kind, double Energy, MusicSection? Section);
internal sealed record WaterSpan(string Unit, int From, int To);
