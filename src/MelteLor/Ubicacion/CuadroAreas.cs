/*
 * Turns a set of levels, each with an elevation and an area, into the rows and totals of an area
 * schedule, then compares those totals with urban limits. Calcular drops levels with area at or
 * below 1e-6 and sorts the rest by elevation. It settles the first floor, either by name or
 * through PrimerPisoAutomatico, and hands it to FilasPisos, which splits the levels into basement
 * rows, numbered floor rows and one rooftop row. The totals give free area, percentage and
 * coefficient. Verificar then calls Evaluar once for each limit that was given and appends one
 * Verificacion per call to the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelteLor.Ubicacion;

/// <summary>Cuadro de áreas: metrado técnico (fuente: Revit) contrastado contra límites normativos (entrada del
/// usuario, fuente: documento). Lógica de cálculo sin dependencias de Revit: se le pasan elevaciones y áreas ya
/// extraídas de los niveles y muros.</summary>
public static class CuadroAreas
{
    /// <summary>
    /// Level names that contain any of these words, ignoring case under the current culture, count
    /// as basements in IsBasement.
    /// </summary>
    static readonly string[] PalabrasSotano = [ Resources.Messages.api(), Resources.Messages.apJ(), Resources.Messages.apj(), Resources.Messages.apK(), Resources.Messages.apk() ];

    /// <summary>«Primer piso» automático = el nivel con área más bajo que no sea de sótano.</summary>
    public static NivelArea? PrimerPisoAutomatico(IEnumerable<NivelArea> niveles)
    {
        // Levels without real area are dropped, so an empty plane never becomes the first floor.
        // The choice prefers the lowest non-basement level at -1 or higher, then the lowest
        // non-basement level, then the lowest level of all. For example, with elevations -3
        // (basement name), -0.5 and 3, the result is -0.5.
        var candidatos = niveles.Where(n => n.Area > 1e-6).OrderBy(n => n.Elevacion).ToList();
        if (candidatos.Count == 0) { return null; }
        return candidatos.FirstOrDefault(n => !IsBasement(n) && n.Elevacion >= -1)
               ?? candidatos.FirstOrDefault(n => !IsBasement(n)) ?? candidatos[0];
    }

    /// <summary>
    /// A name in primerPiso must match Nombre exactly. An unknown name adds a warning and falls
    /// back to the automatic choice. Without elevacionAzotea, no rooftop row is built.
    /// </summary>
    public static ResultadoAreas Calcular(
        IEnumerable<NivelArea> niveles, double areaTerreno, string? primerPiso, ParametrosUrbanos p,
        DatosProyecto datos, double? elevacionAzotea = null)
    {
        var r = new ResultadoAreas { AreaTerreno = areaTerreno };
        r.Niveles.AddRange(niveles.Where(n => n.Area > 1e-6).OrderBy(n => n.Elevacion));

        r.PrimerPiso = string.IsNullOrWhiteSpace(primerPiso)
            ? PrimerPisoAutomatico(r.Niveles)
            : r.Niveles.FirstOrDefault(n => n.Nombre == primerPiso);
        if (r.PrimerPiso is null && !string.IsNullOrWhiteSpace(primerPiso))
        {
            r.Avisos.Add(Resources.Messages.aPs() + primerPiso + Resources.Messages.aPT());
            r.PrimerPiso = PrimerPisoAutomatico(r.Niveles);
        }

        // Only the first floor's area counts as footprint. With no levels at all it is 0, so the
        // whole lot is free.
        double areaBase = r.PrimerPiso?.Area ?? 0;

        r.Filas.AddRange(FilasPisos(r.Niveles, r.PrimerPiso, elevacionAzotea));
        // The built total includes basement and rooftop rows, so the coefficient counts them as
        // well.
        r.AreaTechadaTotal = r.Filas.Sum(f => f.Area);
        r.NumeroPisos = r.Filas.Count(f => !f.EsSotano && !f.EsAzotea);
        r.NumeroSotanos = r.Filas.Count(f => f.EsSotano);
        r.AreaAzotea = r.Filas.Where(f => f.EsAzotea).Sum(f => f.Area);

        if (areaTerreno > 1e-6)
        {
            // A 200 m² lot with a 150 m² first floor gives 50 m² free and 25 %. With 600 m² built,
            // the coefficient is 3. A footprint larger than the lot gives a negative free area and
            // a warning, but the values are kept.
            r.AreaLibre = areaTerreno - areaBase;
            r.PorcentajeLibre = r.AreaLibre / areaTerreno * 100;
            r.Coeficiente = r.AreaTechadaTotal / areaTerreno;
            if (r.AreaLibre < 0)
            {
                r.Avisos.Add(Resources.Messages.aPt());
            }
        }
        else
        {
            // Without a lot area, free area, percentage and coefficient keep their defaults, and
            // Verificar reports those checks as not measured.
            r.Avisos.Add(Resources.Messages.aPU());
        }
        if (r.NumeroSotanos > 0)
        {
            r.Avisos.Add(string.Format(Resources.Messages.aPu(), r.NumeroSotanos));
        }

        r.Altura = datos.Altura;
        r.AlturaEstimada = datos.AlturaEstimada;
        // Must run after the totals and the height are set, because Verificar reads them from r.
        Verificar(r, p, datos);
        return r;
    }

    /// <summary>Filas del cuadro a partir de los niveles: una fila de sótano por cada nivel bajo el primer piso,
    /// una fila por piso y una sola de azotea con la suma de los planos por encima de la elevación de azotea.</summary>
    public static List<FilaPiso> FilasPisos(
        IReadOnlyList<NivelArea> niveles, NivelArea? primer, double? elevacionAzotea)
    {
        // The levels are filtered and sorted again here, so callers may pass them raw. With no
        // first floor, ep is negative infinity, so no level is a basement and all of them become
        // floors.
        var filas = new List<FilaPiso>();
        var orden = niveles.Where(n => n.Area > 1e-6).OrderBy(n => n.Elevacion).ToList();
        double ep = primer?.Elevacion ?? double.NegativeInfinity;
        // Every level more than 1e-6 below the first floor is a basement, whatever its name.
        // Basements are numbered downward from the first floor: with three, the lowest gets
        // Ordinal(3) and the one just under the first floor gets Ordinal(1).
        var sots = orden.Where(n => n.Elevacion < ep - 1e-6).ToList();
        for (int i = 0; i < sots.Count; i++)
        {
            var s = sots[i];
            filas.Add(new FilaPiso(Ordinal(sots.Count - i) + Resources.Messages.aPV(), s.Area, true, false, [s.Nombre]));
        }

        int np = 0;
        var omitidas = new List<NivelArea>();
        foreach (var n in orden.Where(n => n.Elevacion >= ep - 1e-6))
        {
            // The rooftop only starts once at least one floor has been numbered, so a rooftop
            // elevation at or below the first floor never swallows it. With z = 9 and levels at 0,
            // 3, 6, 9, 12 and 13, floors 1–3 are rows, 9 is skipped, and 12 plus 13 are summed.
            if (elevacionAzotea is { } z && n.Elevacion >= z - 1e-6 && np > 0)
            {
                // El plano a la elevación de azotea se omite; los que quedan por encima forman la azotea.
                if (n.Elevacion > z + 1e-6) { omitidas.Add(n); }
                continue;
            }
            filas.Add(new FilaPiso(Ordinal(++np) + Resources.Messages.aPv(), n.Area, false, false, [n.Nombre]));
        }
        // If nothing lies above z, no rooftop row is added, even though the plane at z was
        // dropped.
        if (omitidas.Count > 0)
        {
            filas.Add(new FilaPiso(Resources.Messages.aPW(), omitidas.Sum(n => n.Area), false, true,
                omitidas.Select(n => n.Nombre).ToList()));
        }

        return filas;
    }

    /// <summary>
    /// Ordinals 1 to 10 come from fixed messages. Any other value, including 0 or a negative, is
    /// the invariant-culture number followed by a suffix.
    /// </summary>
    public static string Ordinal(int n) => n switch
    {
        1 => Resources.Messages.aPw(), 2 => Resources.Messages.aPX(), 3 => Resources.Messages.aPx(), 4 => Resources.Messages.aPY(),
        5 => Resources.Messages.aPy(), 6 => Resources.Messages.aPZ(), 7 => Resources.Messages.aPz(), 8 => Resources.Messages.apA(),
        9 => Resources.Messages.apa(), 10 => Resources.Messages.apB(), _ => n.ToString(CultureInfo.InvariantCulture) + Resources.Messages.apb(),
    };

    // ---------- contraste normativo ----------

    internal static bool IsBasement(NivelArea n) => PalabrasSotano.Any(p => n.Nombre.AsSpan().Contains(p.AsSpan(), StringComparison.CurrentCultureIgnoreCase));

    /// <summary>Lee una altura desde texto libre: número con la marca de altura = altura; número con una marca de
    /// piso = altura desde piso; cualquier otro texto queda como valor sin número (sin evaluar).</summary>
    public static (ValorNormativo Altura, ValorNormativo AlturaDesdePiso) LeerAltura(string? texto)
    {
        // Absent input yields two empty values. The height marker is tested first, so text
        // carrying both markers counts as height. A number without either marker, or text without
        // a number, is kept as text with no number, so it is shown but never evaluated.
        var leido = ValorNormativo.Leer(texto);
        if (!leido.Dado) { return (ValorNormativo.Ninguno, ValorNormativo.Ninguno); }
        var t = leido.Texto.ToLowerInvariant();
        if (leido.Numero != null && t.Contains(Resources.Messages.acw()))
        {
            return (leido, ValorNormativo.Ninguno);
        }
        if (leido.Numero != null && (t.EndsWith(Resources.Messages.aol()) || t.EndsWith(Resources.Messages.apC()) || t.Contains(Resources.Messages.apc()) || t.EndsWith(Resources.Messages.apD()) || t.EndsWith(Resources.Messages.apd())))
        {
            return (ValorNormativo.Ninguno, leido);
        }
        return (new ValorNormativo(leido.Texto, null), ValorNormativo.Ninguno);
    }

    /// <summary>
    /// Adds one check per given limit in a fixed order: free area, coefficient, floors, height,
    /// front setback. Free area and setback are minimums; the rest are maximums. Measured values
    /// are rounded to two decimals, matching the rounding of the limit in Evaluar.
    /// </summary>
    static void Verificar(ResultadoAreas r, ParametrosUrbanos p, DatosProyecto d)
    {
        bool conTerreno = r.AreaTerreno > 1e-6;

        if (p.AreaLibreMinima.Dado)
        {
            string txt = conTerreno ? Formato.Porcentaje(r.PorcentajeLibre) : Resources.Messages.apE();
            r.Verificaciones.Add(Evaluar(Resources.Messages.ape(), p.AreaLibreMinima, v => Resources.Messages.bPs() + Formato.Porcentaje(v), txt,
                conTerreno ? Math.Round(r.PorcentajeLibre, 2) : null, mayorOIgual: true));
        }

        if (p.CoeficienteMaximo.Dado)
        {
            string txt = conTerreno ? Formato.Decimal(r.Coeficiente) : Resources.Messages.apE();
            r.Verificaciones.Add(Evaluar(Resources.Messages.apF(), p.CoeficienteMaximo, v => Resources.Messages.BMX() + Formato.Decimal(v), txt,
                conTerreno ? Math.Round(r.Coeficiente, 2) : null, mayorOIgual: false));
        }

        if (p.AlturaMaximaPisos.Dado)
        {
            // The floor count always exists, so this check is always measured against a number.
            r.Verificaciones.Add(Evaluar(Resources.Messages.apf(), p.AlturaMaximaPisos, v => Resources.Messages.BMX() + Formato.Pisos(v), Formato.Pisos(r.NumeroPisos),
                r.NumeroPisos, mayorOIgual: false));
        }

        if (p.AlturaMaximaMetros.Dado)
        {
            // When the height is missing, the check stays SinEvaluar. When it is estimated, the
            // shown text carries an extra note, but the comparison is unchanged.
            string alt = r.Altura is null ? Resources.Messages.apG() : Formato.Metros(r.Altura.Value) + (r.AlturaEstimada ? Resources.Messages.apg() : Resources.Messages.bu());
            r.Verificaciones.Add(Evaluar(Resources.Messages.apH(), p.AlturaMaximaMetros, v => Resources.Messages.BMX() + Formato.Metros(v), alt,
                r.Altura is null ? null : Math.Round(r.Altura.Value, 2), mayorOIgual: false));
        }

        if (p.RetiroFrontal.Dado)
        {
            string pro = d.RetiroFrontal is null ? Resources.Messages.aph() : Formato.Metros(d.RetiroFrontal.Value);
            r.Verificaciones.Add(Evaluar(Resources.Messages.apI(), p.RetiroFrontal, v => Resources.Messages.bPs() + Formato.Metros(v), pro,
                d.RetiroFrontal is null ? null : Math.Round(d.RetiroFrontal.Value, 2), mayorOIgual: true));
        }
    }

    /// <summary>
    /// A limit that cannot be evaluated keeps its original text and the state SinEvaluar. Otherwise
    /// the limit text is rebuilt from its number through fmt. The comparison uses the limit rounded
    /// to two decimals plus a 1e-9 tolerance. For example, a coefficient of 3.004, rounded to 3.00,
    /// meets a maximum of 3.
    /// </summary>
    static Verificacion Evaluar(string nombre, ValorNormativo limite, Func<double, string> fmt, string propuesto, double? medido, bool mayorOIgual)
    {
        if (!limite.Evaluable)
        {
            return new Verificacion(nombre, limite.Texto, propuesto, EstadoNorma.SinEvaluar);
        }
        double lim = Math.Round(limite.Numero!.Value, 2);
        string txt = fmt(limite.Numero.Value);
        if (medido is null)
        {
            return new Verificacion(nombre, txt, propuesto, EstadoNorma.SinEvaluar);
        }
        double m = medido.Value;
        bool cumple = mayorOIgual ? m >= lim - 1e-9 : m <= lim + 1e-9;
        return new Verificacion(nombre, txt, propuesto, cumple ? EstadoNorma.Cumple : EstadoNorma.Revisar);
    }
}
