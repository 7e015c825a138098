/*
 * Builds a draft structural report as a Word file from the open Revit project. It collects
 * structural columns, framing, rebar, structural floors and structural walls, and cancels if the
 * model has none. It then shows a dialog with two yes/no options and writes fixed text sections
 * with "[completar]" marks, plus grouped tables from the collected elements. Dimensiones,
 * SolidosDe and RecolectarPuntos turn each column or beam's solid edges into a cross-section size
 * in cm. The file is saved next to the project, or in the user's Documents folder, and can then be
 * opened with the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using MelteLor.Comun;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace MelteLor.Documentacion;

/// <summary>
/// Genera el borrador de la memoria de estructuras del proyecto (Word) con lo que se extrae del modelo
/// (niveles, columnas, muros, vigas, losas, armaduras y materiales) y deja marcado lo que el ingeniero
/// estructural debe completar.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class MemoriaEstructurasCommand : ComandoSeguro
{
    private const string Titulo = "Memoria de estructuras";
    /// <summary>
    /// Marker appended to every field the engineer must fill in. DatoOCompletar also falls back
    /// to Textos.Completar.
    /// </summary>
    private const string Completar = "[completar]";
    /// <summary>
    /// Culture used for dates and for most counts and lengths in the tables.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>
    /// Pies → metros. Los inventarios se calculan en pies (la unidad interna de Revit) y se reportan en m.
    /// </summary>
    private const double Ft = 0.3048;

    /// <summary>
    /// Runs in a fixed order: license check, document check, element collection, emptiness check,
    /// dialog, document writing, save, optional open, and summary. Every early exit returns
    /// Cancelled or Failed before anything is written to disk.
    /// </summary>
    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var app = commandData.Application;
        // When the license gate refuses, the command cancels without a message.
        if (!LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;
        var doc = ModoPrueba.Documento(app);
        // Family documents have no project structure to report, so they fail with a text telling
        // the user to open a project.
        if (doc == null || doc.IsFamilyDocument) { message = Textos.AbrirProyecto; return Result.Failed; }

        var columnas = Elementos(doc, BuiltInCategory.OST_StructuralColumns);
        var porticosBrc = Elementos(doc, BuiltInCategory.OST_StructuralFraming);
        // Rebar is taken by category, excluding element types, so every reinforcement element in
        // that category counts. The steel block further down uses only Rebar-class elements.
        var rebar = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rebar).WhereElementIsNotElementType().ToElements();
        // A floor is kept if its structural flag is 1 or its thickness is at least 0.12 m, because
        // Espesor returns metres. Floors whose type name makes
        // PlantasArquitecturaCommand.HasExclusionPrefix return true are dropped.
        var losas = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().Where(l => l.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1 || Espesor(l) >= 0.12).Where(l => !PlantasArquitecturaCommand.HasExclusionPrefix(doc.GetElement(l.GetTypeId())?.Name)).ToList();
        // Walls need the structural-significant flag set to 1 and must pass the same type-name
        // check as floors.
        var muros = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(w => w.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() == 1 && !PlantasArquitecturaCommand.HasExclusionPrefix(w.WallType?.Name)).ToList();

        // Walls are not part of this sum, so a model whose only structure is walls ends here.
        if (columnas.Count + porticosBrc.Count + losas.Count + rebar.Count == 0)
        {
            Aviso.Mostrar(Titulo, Textos.SinEstructuras);
            return Result.Cancelled;
        }

        var form = new Formulario(Titulo, Textos.FormularioParrafo);
        form.BotonAceptar = Textos.BotonEscribirMemoria;
        form.SiNo("Incluir bloques de acero", Textos.AyudaBloquesAcero, true); form.SiNo(Textos.AbrirWord, Textos.AyudaAbrirWord, true);
        // Closing or cancelling the dialog stops the command before any document is built.
        if (!form.Mostrar(app)) return Result.Cancelled;

        var word = new Docx();
        var info = doc.ProjectInformation;
        word.Titulo("Memoria de estructuras");
        word.Subtitulo("Borrador interno: la estructura debe ser dimensionada, justificada y firmada por el ingeniero estructural y cumplir NSR-10.", 1);
        // Missing or one-character project name and address are written as the completion marker.
        word.Dato("Proyecto", DatoOCompletar(info?.Name));
        word.Dato("Dirección", DatoOCompletar(info?.Address));
        word.Dato("Fecha", DateTime.Now.ToString("d MMMM yyyy", Es));
        // Levels are listed from lowest to highest project elevation.
        var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(n => n.ProjectElevation).ToList();
        word.Dato("Niveles del edificio", string.Join(", ", niveles.Select(n => n.Name)));
        word.Parrafo("ALCANCE DEL DOCUMENTO. Este borrador reúne los datos del modelo y deja campos marcados con [completar] DONDE LOS ELIGE EL INGENIERO, los criterios subyacentes (funciones, marco conceptual, materiales básicos y métodos de cálculo), lista de control del documento. Preside el MARCO LEGAL APLICABLE —la Ley 400 de 1997, el Decreto 926 de 2010, la Ley 1796 de 2016 y el Decreto 945 de 2017—, que complementa la NSR-10 (Art. 5.5). Ninguna decisión de diseño detallado se inventa: el dimensionamiento, la verificación frente a solicitaciones, las juntas de construcción y el detallado de refuerzo quedan a cargo del ingeniero estructural.", false);
        word.Subtitulo("Descripción general de la edificación", 1);
        foreach (var v in new[]{
                 "Función y vocación primaria, otros usos compatibles y condiciones de ocupación.",
                 "Marco conceptual de la implantación, la circulación, la iluminación y la ventilación.",
                 "Condiciones ambientales y de sitio que condicionan el diseño o la construcción.",
                 Textos.DescripcionGeneral4,
                 Textos.DescripcionGeneral5})
            word.Vineta(v + Completar);
        word.Nota("Por su versatilidad, la obra puede usarse en su totalidad —salvo zonas comunes o locales técnicos sin uso—: se concibe para múltiples tipos de organización institucional, empresarial o comercial, con uniformidad programática y admisión de espacios amplios y versátiles, y se propone una programación sencilla.");
        word.Subtitulo("Marco legal aplicable", 1);
        foreach (var norma in new[]{
                 "Ley 400 de 1997 (reglamento nacional de construcciones y fiscalización)",
                 "Reglamento NSR-10 (Título A Requisitos generales; Título B Cargas; Título C Concreto; Título F Estructuras metálicas; Título H Estudios geotécnicos; Título I Supervisión técnica)",
                 "Decreto 926 de 2010 (sismos: construcción sismorresistente, zonas alta/intermedia/baja, estudio geotécnico por zona)",
                 "Ley 1796 de 2016 y Decreto 945 de 2017 (responsabilidad profesional y control de calidad en obra)",
                 "NTC 4678 — NTC 4680 / Reglamento ASIEC (prefabricados, mixtos, fichas técnicas y planos de montaje)",
                 "Normas ICONTEC aplicables a acero (G-500/G-60) y concreto",
                 Textos.MarcoLegalAdicional})
            word.Dato(norma, Completar);
        word.Subtitulo("Sistema estructural y materiales", 1);
        // Columns are grouped by the pair of measured section and family-plus-type name. For
        // example, ten 30 × 50 columns of one type form one row, and the most frequent row comes
        // first.
        if (columnas.Count > 0) { word.Subtitulo("Columnas", 2); word.Tabla(new[]{"Dimensiones de columna cajón (cm)","Tipo","Cant"}, columnas.GroupBy(c => (Dim: Dimensiones(c), Tipo: c.Symbol.FamilyName + Textos.SeparadorTipo + c.Symbol.Name)).OrderByDescending(g => g.Count()).Select(g => (IReadOnlyList<string>)new[]{g.Key.Dim,g.Key.Tipo,g.Count().ToString(Es)}).ToList(), false); }
        // Wall length is the sum of location-curve lengths converted from feet. Walls without a
        // curve add 0. Thickness is taken from the first wall of each type.
        if (muros.Count > 0) { word.Subtitulo("Muros estructurales", 2); word.Tabla(new[]{"Tipo","Espesor (cm)","Cant","Long. (m)"}, muros.GroupBy(w => w.WallType?.Name ?? Completar).OrderBy(g => g.Key, StringComparer.CurrentCulture).Select(g => (IReadOnlyList<string>)new[]{g.Key,(g.First().Width*Ft*100).ToString("0.##",CultureInfo.InvariantCulture),g.Count().ToString(Es),(g.Sum(w=>(w.Location is LocationCurve lc2?lc2.Curve.Length:0))*Ft).ToString("0.##",Es)}).ToList(), false); }
        if (porticosBrc.Count > 0) { word.Subtitulo("Pórticos BRC", 2); word.Tabla(new[]{"Dimensión dominante (cm)","Tipo","Cant","Long. total (m)"}, porticosBrc.GroupBy(c=>(Dim:Dimensiones(c), Tipo:c.Symbol.FamilyName + Textos.SeparadorTipo + c.Symbol.Name)).OrderByDescending(g=>g.Count()).Select(g => (IReadOnlyList<string>)new[]{g.Key.Dim,g.Key.Tipo,g.Count().ToString(Es),(g.Sum(c=>(c.Location is LocationCurve lc2?lc2.Curve.Length:0))*Ft).ToString("0.##",Es)}).ToList(), false); }
        // Computed area is in square feet, so it is multiplied by Ft twice. For example, 107.64
        // ft² × 0.0929 gives about 10 m².
        if (losas.Count > 0) { word.Subtitulo("Losas estructurales", 2); word.Tabla(new[]{"Tipo","Espesor (cm)","Sup. (m²)"}, losas.GroupBy(l=>doc.GetElement(l.GetTypeId())?.Name ?? Completar).OrderBy(g=>g.Key,StringComparer.CurrentCulture).Select(g => (IReadOnlyList<string>)new[]{g.Key,(Espesor(g.First())*100).ToString("0.##",CultureInfo.InvariantCulture),(g.Sum(l=>l.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble()??0)*Ft*Ft).ToString("0.##",Es)}).ToList(), false); }
        if (rebar.Count > 0) { word.Subtitulo("Armaduras y refuerzos", 2);
            // Loadable rebar families show family and type, other types show their own name, and
            // an unreadable type shows the marker.
            word.Tabla(new[]{"Tipo","Cant"}, rebar.GroupBy(r => doc.GetElement(r.GetTypeId()) is FamilySymbol fs ? fs.FamilyName + Textos.SeparadorTipo + fs.Name : doc.GetElement(r.GetTypeId())?.Name ?? Completar).OrderByDescending(g => g.Count()).Select(g => (IReadOnlyList<string>)new[]{g.Key,g.Count().ToString(Es)}).ToList(), false);
            word.Nota(Textos.NotaArmaduras); }
        word.Subtitulo("Materiales y recubrimientos de referencia", 1);
        // Material ids from all collected elements are de-duplicated, resolved to Material
        // objects, and then de-duplicated again by name. Two materials that share a name produce
        // one bullet.
        var materiales = columnas.Cast<Element>().Concat(porticosBrc).Concat(losas).Concat(muros).Concat(rebar).SelectMany(ObtenerMaterialesEstructurales).Distinct().Select(doc.GetElement).OfType<Material>().Select(m => m.Name).Distinct().OrderBy(n => n, StringComparer.CurrentCulture).ToList();
        if (materiales.Count > 0) foreach (var m in materiales) word.Vineta(m); else word.Parrafo($"Porcentaje material {Completar}", false);
        word.Dato("f'c del concreto estructural (MPa)", $"{Completar} según cuadro de resistencias");
        word.Dato("Fy del acero de refuerzo (MPa)", Completar);
        // Numbers the optional sections. With the steel block, that block is 6 and Fundaciones is
        // 7. Without it, Fundaciones is 6.
        int sec = 6;
        if (form.LeerSiNo("Incluir bloques de acero")) {
            // Only Rebar-class elements expose Quantity and TotalLength, which the table below
            // sums per type.
            var armaduras = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();
            word.Subtitulo($"{sec++}. Inventario de inoxidables (.IFC / INVENTARIO)", 1);
            if (armaduras.Count == 0) word.Parrafo($"Marca / posición {Completar}", false);
            else word.Tabla(new[]{"Ubicación","#","Total","Long. (m)"}, armaduras.GroupBy(a => doc.GetElement(a.GetTypeId())?.Name ?? Completar).OrderBy(g => g.Key, StringComparer.CurrentCulture).Select(g => (IReadOnlyList<string>)new[]{g.Key,g.Count().ToString(Es),g.Sum(x=>x.Quantity).ToString(Es),(g.Sum(x=>x.TotalLength)*Ft).ToString("0.##",Es)}).ToList(), false);
        }
        word.Subtitulo($"{sec}. Fundaciones", 1); word.Parrafo($"Verificar elementos estructurales visibles que no están en el modelo; con el visor de rutas cubierto podrían constituir parte del sistema resistente.{Completar} {Completar}", false); word.Nota("Entregables: render, simulación en planta y servidumbre, secciones técnicas, croquis de planos, glosario técnico, maquetas y otros. El sistema estructural y los croquis son revisados como una sola propuesta; pueden ser ajustados según retroacción técnica.");
        // The project folder is used only when the document has been saved and the file still
        // exists. Otherwise the file goes to the user's personal folder.
        var carpeta = !string.IsNullOrEmpty(doc.PathName) && File.Exists(doc.PathName) ? Path.GetDirectoryName(doc.PathName)! : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        // Characters that are invalid in file names are removed by splitting on them and joining
        // the pieces. For example, "Edif:A" becomes "EdifA".
        var ruta = Path.Combine(carpeta, string.Format("{0} - Descripción estructural (NSR-10).docx", string.Concat(doc.Title.Split(Path.GetInvalidFileNameChars())), DateTime.Now));
        // A save failure ends the command as Failed, with the exception text shown to the user.
        try { word.Guardar(ruta); } catch (Exception ex) { message = "No se pudo guardar el Word: " + ex.Message; return Result.Failed; }
        // Opening Word is skipped in test mode, and any error from the shell launch is ignored
        // because the file is already saved.
        if (form.LeerSiNo(Textos.AbrirWord) && !ModoPrueba.Activo) try { Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true }); } catch { }
        Informe.Mostrar(Titulo, Textos.Resumen, new[] { string.Format("Columnas: {0} · Muros estructurales: {1} · Pórticos BRC: {2} · Losas estructurales: {3} · Barras: {4}", columnas.Count, muros.Count, porticosBrc.Count, losas.Count, rebar.Count), $"{Textos.Ruta}{ruta}" });
        return Result.Succeeded;
    }

    /// <summary>
    /// The class filter limits the category to placed instances, so symbol types never reach the
    /// tables.
    /// </summary>
    private static List<FamilyInstance> Elementos(Document d, BuiltInCategory c) => new FilteredElementCollector(d).OfCategory(c).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();

    /// <summary>
    /// Returns metres. The type's thickness parameter is tried first, and if it is missing or not
    /// positive the floor's bounding-box height is used. For example, 0.656 ft gives 0.2 m.
    /// </summary>
    private static double Espesor(Floor l)
    {
        var v = ((Element)l).Document.GetElement(((Element)l).GetTypeId())?.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0;
        if (v <= 0)
        {
            var bb = ((Element)l).get_BoundingBox(null);
            if (bb != null) v = bb.Max.Z - bb.Min.Z;
        }
        return v * Ft;
    }

    /// <summary>
    /// Delegates to ElevacionesCommand.CleanProjectInfo and replaces a null or one-character
    /// result with the completion text.
    /// </summary>
    internal static string DatoOCompletar(string? s) { var v = ElevacionesCommand.CleanProjectInfo(s); return v == null || v.Length <= 1 ? Textos.Completar : v; }

    /// <summary>
    /// Dimensiones de columnas y vigas en cm, leídas de las aristas de los sólidos de la instancia y
    /// medidas en el sistema del elemento: el bounding box en coordenadas de proyecto llega desalineado
    /// cuando la familia está rotada.
    /// </summary>
    private static string Dimensiones(FamilyInstance inst)
    {
        var bb = ((Element)inst).get_BoundingBox(null);
        if (bb == null) return Textos.SinDatos;
        var pts = SolidosDe((Element)inst);
        // Columns are reported smaller side first, while beams keep the width-then-height order.
        bool esColumna = ((Element)inst).Category?.Id.Value == (long)BuiltInCategory.OST_StructuralColumns;
        // For a line-based element, extents are measured along two axes perpendicular to the
        // member. For a beam along X, eje is (1,0,0), normal is (0,1,0) and arriba is (0,0,1), so
        // lado is the plan width and altura the depth. An extent of 1 ft gives round(30.48), which
        // is 30 cm.
        if (pts.Count > 0 && ((Element)inst).Location is LocationCurve lc && lc.Curve is Line ln)
        {
            // orientación en planta del elemento y extensión transversal y vertical respecto del eje
            var eje = ln.Direction;
            var normal = new XYZ(-eje.Y, eje.X, 0);
            // A vertical axis has no plan normal, so X is used instead. Arriba then becomes the Y
            // axis, and both extents are horizontal.
            normal = normal.GetLength() < 1e-6 ? XYZ.BasisX : normal.Normalize();
            var arriba = eje.CrossProduct(normal).Normalize();
            var lado = Math.Round((pts.Max(p => p.DotProduct(normal)) - pts.Min(p => p.DotProduct(normal))) * Ft * 100);
            var altura = Math.Round((pts.Max(p => p.DotProduct(arriba)) - pts.Min(p => p.DotProduct(arriba))) * Ft * 100);
            return !esColumna ? string.Format(Textos.DimensionCuadrada, lado, altura) : string.Format(Textos.DimensionCuadrada, Math.Min(lado, altura), Math.Max(lado, altura));
        }
        // Point-placed elements, such as vertical columns, have their edge points moved into the
        // instance's own frame, so rotation does not inflate the section. Extents of 1 ft and 1.64
        // ft give "30 × 50" with the smaller side first.
        if (pts.Count > 0 && ((Element)inst).Location is not LocationCurve)
        {
            var inv = inst.GetTransform().Inverse;
            var local = pts.Select(p => inv.OfPoint(p)).ToList();
            var lx = Math.Round((local.Max(p => p.X) - local.Min(p => p.X)) * Ft * 100);
            var ly = Math.Round((local.Max(p => p.Y) - local.Min(p => p.Y)) * Ft * 100);
            return string.Format(Textos.DimensionCuadrada, Math.Min(lx, ly), Math.Max(lx, ly));
        }
        // Without solid points, the size comes from the project-aligned bounding box. The depth is
        // its Z height, and the width is used only when the member runs along X or Y. A skewed
        // member reports only the height.
        if (((Element)inst).Location is LocationCurve lc2 && lc2.Curve is Line ln2)
        {
            var largo = Math.Round((bb.Max.Z - bb.Min.Z) * Ft * 100);
            var n = new XYZ(-ln2.Direction.Y, ln2.Direction.X, 0);
            var pts2 = new[] { bb.Min, bb.Max, new XYZ(bb.Min.X, bb.Max.Y, 0), new XYZ(bb.Max.X, bb.Min.Y, 0) };
            var ancho = Math.Abs(n.X) < 1e-6 || Math.Abs(n.Y) < 1e-6
                ? (pts2.Max(p => p.DotProduct(n)) - pts2.Min(p => p.DotProduct(n))) * Ft * 100
                : double.NaN;
            return double.IsNaN(ancho) ? string.Format(Textos.DimensionUnica, largo) : string.Format(Textos.DimensionCuadrada, Math.Round(ancho), largo);
        }
        // Last resort: only the two bounding-box corners are transformed, and the absolute
        // differences are taken in local X and Y.
        var inv2 = inst.GetTransform().Inverse;
        var local2 = new[] { bb.Min, bb.Max }.Select(p => inv2.OfPoint(p)).ToList();
        var lx2 = Math.Round(Math.Abs(local2[1].X - local2[0].X) * Ft * 100);
        var ly2 = Math.Round(Math.Abs(local2[1].Y - local2[0].Y) * Ft * 100);
        return string.Format(Textos.DimensionCuadrada, Math.Min(lx2, ly2), Math.Max(lx2, ly2));
    }

    /// <summary>
    /// MaterialIds de un elemento; lista vacía si la API no los puede leer.
    /// </summary>
    private static IEnumerable<ElementId> ObtenerMaterialesEstructurales(Element e)
    {
        // Any API exception yields an empty list, so one unreadable element does not stop the
        // materials section.
        try { return e.GetMaterialIds(false); } catch { return new List<ElementId>(); }
    }

    /// <summary>
    /// Fine detail gives the full solids. If geometry reading throws, the points gathered so far
    /// are discarded and the caller falls back to bounding-box sizing.
    /// </summary>
    private static List<XYZ> SolidosDe(Element e)
    {
        PointCollector p;
        p.Points = new List<XYZ>();
        try { RecolectarPuntos(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), ref p); }
        catch (Exception) { p.Points.Clear(); }
        return p.Points;
    }

    /// <summary>
    /// Wraps the list passed by ref through the recursion, so every level appends to the same List
    /// instance.
    /// </summary>
    private struct PointCollector { public List<XYZ> Points; }

    /// <summary>
    /// Keeps only solids with positive volume, which skips the empty solids that Revit geometry may
    /// contain. Nested instances are expanded through GetInstanceGeometry, so points from all
    /// levels share the project coordinates that Dimensiones expects.
    /// </summary>
    private static void RecolectarPuntos(GeometryElement? ge, ref PointCollector p)
    {
        if (ge == null) return;
        foreach (var o in ge)
            if (o is Solid s && s.Volume > 1e-9) { foreach (Edge ed in s.Edges) p.Points.AddRange(ed.Tessellate()); }
            else if (o is GeometryInstance gi) RecolectarPuntos(gi.GetInstanceGeometry(), ref p);
    }
}
