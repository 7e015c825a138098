/*
 * Builds and checks an area reinforcement mesh on a floor. ContornoLosa takes the floor's sketch
 * loop with the largest perimeter, and LuzCorta derives the horizontal short-span direction from
 * that loop's straight sides. Barra picks the bar type nearest a size in centimetres. AsignarCapa
 * switches one layer on or off and sets its parameters, and Barras creates loose mesh bars from
 * curves. Cortas then collects too-short bars from an existing system, and AvisoCortas turns them
 * into a review message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor.Acero;

/// <summary>
/// Emparrilla de área sobre una losa: dos capas (principal/secundaria) × dos caras (superior/inferior).
/// </summary>
public static class MallaArea
{
    public static List<double> Cortas(Document doc, AreaReinforcement ar, double minimo)
    {
        // Regenerate first so the bar lengths read below reflect the current geometry of the
        // system. Lengths are in internal feet. Zero lengths are skipped, and only values strictly
        // below minimo are returned.
        doc.Regenerate();
        List<double> cortas = new();
        foreach (ElementId id in ar.GetRebarInSystemIds())
            if (doc.GetElement(id) is RebarInSystem rins
                && rins.get_Parameter(BuiltInParameter.REBAR_ELEM_CROSS_SECTION_LENGTH) is { } p
                && p.AsDouble() > 0 && p.AsDouble() < minimo)
                cortas.Add(p.AsDouble());
        return cortas;
    }

    public static string? AvisoCortas(string donde, List<double> cortas)
    {
        if (cortas.Count == 0) return null;
        // 30.48 converts feet to centimetres, so 1.5 ft shows as 45.7 cm. Several bars are
        // reported as their min-to-max range.
        string detalle = cortas.Count == 1
            ? $"{cortas[0] * 30.48:0.#} cm"
            : $"{cortas.Min() * 30.48:0.#} a {cortas.Max() * 30.48:0.#} cm";
        return $"{donde}: {cortas.Count} barra(s) inferiores a la mínima ({detalle}); paso " +
               "omitido con criterio estructural — para revisión.";
    }

    /// <summary>
    /// Crea la malla de área sobre el anfitrión con el contorno y la dirección principal dados, y
    /// fija sus cuatro capas; el nombre queda como partición de la malla.
    /// </summary>
    public static AreaReinforcement Crear(Document doc, Element anfitrion, IList<Curve> contorno, XYZ direccion, Capas capas, string nombre)
    {
        // The system is created with the bar type of the first layer that has one; AsignarCapa
        // then switches each layer on or off and sets its bar type and spacing.
        RebarBarType barra = new[] { capas.SupPrincipal, capas.SupSecundaria, capas.InfPrincipal, capas.InfSecundaria }
            .Select(c => c.Barra).FirstOrDefault(b => b != null)
            ?? throw new InvalidOperationException("La malla no tiene ninguna capa con barra.");
        ElementId tipo = new FilteredElementCollector(doc).OfClass(typeof(AreaReinforcementType)).FirstElementId();
        AreaReinforcement ar = AreaReinforcement.Create(doc, anfitrion, contorno, direccion, tipo, barra.Id, ElementId.InvalidElementId);
        AsignarCapa(ar, capas.SupPrincipal, BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_1);
        AsignarCapa(ar, capas.SupSecundaria, BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_2);
        AsignarCapa(ar, capas.InfPrincipal, BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_1);
        AsignarCapa(ar, capas.InfSecundaria, BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_2);
        ar.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM)?.Set(nombre);
        return ar;
    }

    private static void AsignarCapa(AreaReinforcement ar, Capa capa, BuiltInParameter activa, BuiltInParameter tipo, BuiltInParameter separacion)
    {
        // A layer is active only when it has a bar type. When it is switched off, its type and
        // spacing parameters are left as they were.
        ar.get_Parameter(activa)?.Set(capa.Barra != null ? 1 : 0);
        if (capa.Barra == null)
            return;
        ar.get_Parameter(tipo)?.Set(capa.Barra.Id);
        ar.get_Parameter(separacion)?.Set(capa.Separacion);
    }

    public static Rebar Barras(Document doc, RebarBarType barra, Element anfitrion, XYZ normal, IList<Curve> curvas)
    {
        using (var d = new BarTerminationsData(doc))
        {
            // The two flags allow an existing shape to be reused or a new one to be created. A
            // null result becomes an exception.
            return RebarFactory.CreateRebar(doc, RebarStyle.Standard, barra, anfitrion, normal, curvas, d, true, true)
                ?? throw new InvalidOperationException("No se pudo crear la barra de malla.");
        }
    }

    /// <summary>
    /// Curvas del contorno exterior de una losa: el lazo del boceto de mayor perímetro.
    /// </summary>
    public static IList<Curve>? ContornoLosa(Document doc, Floor losa)
    {
        if (doc.GetElement(losa.SketchId) is not Sketch boceto)
            return null;
        CurveArray? mejor = null;
        // Starting at -1 means the first loop always wins. An empty profile leaves mejor null, so
        // the method returns null.
        double mejorPerimetro = -1;
        foreach (CurveArray cerrado in boceto.Profile)
        {
            double perimetro = cerrado.Cast<Curve>().Sum(d => d.Length);
            if (perimetro > mejorPerimetro)
            {
                mejorPerimetro = perimetro;
                mejor = cerrado;
            }
        }
        return mejor?.Cast<Curve>().ToList();
    }

    /// <summary>
    /// Dirección de la luz corta horizontal de la losa (perpendicular o paralela a su lado
    /// recto más largo), con cota 0.
    /// </summary>
    public static XYZ LuzCorta(IList<Curve> contorno)
    {
        // Only straight sides count. With no Line in the outline, the direction falls back to the
        // X axis.
        var lado = contorno.OfType<Line>().OrderByDescending(d => d.Length).FirstOrDefault();
        if (lado == null)
            return XYZ.BasisX;
        XYZ u = lado.GetEndPoint(1) - lado.GetEndPoint(0);
        u = new XYZ(u.X, u.Y, 0).Normalize();
        XYZ perpendicular = new(-u.Y, u.X, 0);

        // La luz corta es la dirección en la que la losa tiene menos dimensión.
        static double dimension(XYZ d, IList<Curve> contorno)
        {
            var proyecciones = contorno.SelectMany(d => new[] { d.GetEndPoint(0), d.GetEndPoint(1) })
                                       .Select(d.DotProduct).ToList();
            return proyecciones.Max() - proyecciones.Min();
        }
        // Ties choose the perpendicular. Example: a 4 × 10 rectangle whose longest side lies along
        // X gives a Y extent of 4 and an X extent of 10, so Y is the short span.
        return dimension(perpendicular, contorno) <= dimension(u, contorno) ? perpendicular : u;
    }

    /// <summary>Tipo de barra más próximo a la medida indicada en centímetros.</summary>
    public static RebarBarType? Barra(Document doc, double cm) =>
        new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
            .OrderBy(d => BarTypeInfo.Distancia(d, cm / 30.48)).FirstOrDefault();

    /// <summary>
    /// A null Barra turns the layer off in AsignarCapa.
    /// </summary>
    public sealed record Capa(RebarBarType? Barra, double Separacion);

    public sealed record Capas(Capa SupPrincipal, Capa SupSecundaria, Capa InfPrincipal, Capa InfSecundaria);
}
