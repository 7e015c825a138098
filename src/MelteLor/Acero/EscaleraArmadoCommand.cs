/*
 * Places reinforcing bars in the selected stairs and reports what was placed. It gathers Stairs
 * elements from the user's selection or, in test mode, from a preset list or the whole document. A
 * settings form with a live 3D preview repeatedly calls BuildPlan for the first stair. Once the
 * form is accepted, BuildPlan runs over every stair. It sends straight runs to ArmStraightRun,
 * other runs to ArmCurvedRun (through the cached ReadCurvedGeometry), and landings to ArmLanding.
 * Each of these fills a shared list of RebarBarSet values and warnings, and all of this happens
 * without any transaction. Only then does a single transaction turn each set into Revit rebar
 * through CreateSet. Anchorage legs rely on FindSupportRange and IsInsideConcrete, which test
 * against the solids of nearby supports.
 */
#nullable disable
#pragma warning disable CS0168, CA1031
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Acero;

/// <summary>
/// Genera la armadura de refuerzo de las escaleras seleccionadas: tramos
/// (rectos y curvos) y descansos. Las barras se anfitrionan en la escalera; las de los
/// tramos curvos se crean como armadura libre (Rebar.CreateFreeForm).
/// </summary>
[Transaction(TransactionMode.Manual)]
public class EscaleraArmadoCommand : ComandoSeguro
{
    private const string Titulo = "Acero en escaleras";
    /// <summary>
    /// Caches the geometry read for each curved run, keyed by run id; a null result is cached as
    /// well, so a run that failed to read is not retried. The field is static, so it outlives one
    /// command call; it is cleared at start, on cancel and after commit so that a later call never
    /// reuses geometry from a model that may have changed since.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, SpiralStairGeometry> CurvasLeidas = new System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, SpiralStairGeometry>();
    /// <summary>
    /// Holds the reason text produced alongside each CurvasLeidas entry, always written together
    /// with it in ReadCurvedGeometry.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, string> MotivosCurva = new System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, string>();

    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        => Ejecutar(commandData.Application, ref message);

    /// <summary>
    /// Returns Cancelled when the license gate refuses, no stairs are found, the form is dismissed
    /// or a bar type is unset. Returns Failed when there is no usable project document or when
    /// nothing was armed. Returns Succeeded only when at least one run or landing received bars.
    /// </summary>
    public Result Ejecutar(UIApplication app, ref string message)
    {
        if (!LicenseGate.IsCommandAllowed(app, GetType(), true))
            return Result.Cancelled;
        var uiDoc = app.ActiveUIDocument;
        var doc = ModoPrueba.Documento(app);
        if (doc is null || doc.IsFamilyDocument)
        {
            message = Resources.Messages.ZU();
            return Result.Failed;
        }
        // Both caches are emptied before any preview or plan can read geometry, so every run is
        // read from the current model state.
        CurvasLeidas.Clear();
        MotivosCurva.Clear();

        // In test mode the preset ids (an absent list counts as empty) are resolved through
        // doc.GetElement; otherwise the user picks elements restricted to OST_Stairs, and with no
        // active UI document the list is empty. OfType<Stairs> drops anything else, including
        // nulls from unresolved ids.
        var escaleras = ((ModoPrueba.Activo ? (ModoPrueba.Seleccion ?? new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>()).Select(doc.GetElement).ToList() : uiDoc is null ? new System.Collections.Generic.List<Autodesk.Revit.DB.Element>() : Seleccion.Elementos(uiDoc, Resources.Messages.bYf(), new[] { Autodesk.Revit.DB.BuiltInCategory.OST_Stairs })).OfType<Stairs>().ToList());
        // Only in test mode does an empty selection fall back to every Stairs element in the
        // document.
        if (escaleras.Count == 0 && ModoPrueba.Activo)
            escaleras = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Stairs)).Cast<Stairs>().ToList();
        if (escaleras.Count == 0)
        {
            MelteLor.Comun.Aviso.Mostrar(Resources.Messages.Dc(), Resources.Messages.bYG());
            return Result.Cancelled;
        }

        // The labels passed to each field are the keys that ReadSettings later reads back. Adding,
        // renaming or reordering a field therefore needs the matching change there.
        var form = new MelteLor.Comun.Formulario(Resources.Messages.Dc(), string.Format(Resources.Messages.bYg(), escaleras.Count))
        {
            BotonAceptar = Resources.Messages.bYH()
        };
        form.Seccion(Resources.Messages.bYh());
        form.Barra(Resources.Messages.bYI(), Resources.Messages.bYi(), doc, 1.27);
        form.Numero(Resources.Messages.bYJ(), Resources.Messages.aov(), 20, Resources.Messages.hX());
        form.Barra(Resources.Messages.bYj(), Resources.Messages.bYK(), doc, 0.95);
        form.Numero(Resources.Messages.bYk(), Resources.Messages.aov(), 25, Resources.Messages.hX());
        form.Numero(Resources.Messages.bYL(), Resources.Messages.bYl(), 30, Resources.Messages.hX());
        form.Barra(Resources.Messages.bYM(), Resources.Messages.bYm(), doc, 1.27);
        form.Numero(Resources.Messages.bYN(), Resources.Messages.aov(), 20, Resources.Messages.hX());
        // The default of -1 for this field makes ReadSettings return -1, which both arming methods
        // treat as "use a quarter of the run length" for top bars.
        form.Numero(Resources.Messages.bYn(), Resources.Messages.bYO(), -1, Resources.Messages.hX());
        form.SiNo(Resources.Messages.bYo(), Resources.Messages.bYP(), true);
        // The default of 0 for this field reaches BuildPlan as Rec 0, which makes it take the
        // cover from the host's common cover type instead.
        form.Numero(Resources.Messages.bYp(), Resources.Messages.bYQ(), 0, Resources.Messages.hX());
        // The viewer is built once, from the first stair only, so its concrete and support meshes
        // are computed a single time; each preview refresh adds only the bar tubes.
        var vista = new StairsViewBuilder(doc, escaleras[0]);
        // Each refresh rebuilds the plan for the first stair with the current form values. Curved
        // runs are served from the CurvasLeidas cache, so only straight runs and landings are
        // recomputed. The text lists the quantity summary and at most three warnings.
        form.Vista3D(f =>
        {
            var plan = BuildPlan(doc, escaleras.Take(1).ToList(), ReadSettings(f));
            var texto = (escaleras.Count > 1 ? string.Format(Resources.Messages.CgY(), escaleras.Count) : Resources.Messages.bu()) + Resources.Messages.Cgy();
            var resumen = BuildSummaryLines(plan.Juegos);
            if (resumen.Count > 0)
                texto = texto + Resources.Messages.bV() + string.Join(Resources.Messages.bV(), resumen);
            if (plan.Avisos.Count > 0)
                texto = texto + Resources.Messages.bV() + string.Join(Resources.Messages.bV(), plan.Avisos.Take(3));
            return (vista.BuildScene(plan.Juegos), texto);
        }, Resources.Messages.bYq(), null, null);
        // On cancel the caches filled by the preview are emptied, so nothing is kept for the next
        // call.
        if (!form.Mostrar(app))
        {
            CurvasLeidas.Clear();
            MotivosCurva.Clear();
            return Result.Cancelled;
        }
        var p = ReadSettings(form);
        // Only the lower and transverse types are checked, because ReadSettings falls back to the
        // lower type when the top type is empty. BuildPlan repeats the check for all three.
        if (p.LowerBarType is null || p.TransverseBarType is null)
        {
            MelteLor.Comun.Aviso.Mostrar(Resources.Messages.Dc(), Resources.Messages.bYR());
            return Result.Cancelled;
        }
        // The full plan for every stair is computed before the transaction opens, so all geometry
        // reading happens while the model is unchanged.
        var r = BuildPlan(doc, escaleras, p);
        var avisos = r.Avisos;
        using (var t = new Transaction(doc, Resources.Messages.bYr()))
        {
            var opt = t.GetFailureHandlingOptions();
            // The SinAvisos preprocessor is attached before Start so that it applies to every bar
            // set created inside this transaction.
            opt.SetFailuresPreprocessor(new SinAvisos());
            t.SetFailureHandlingOptions(opt);
            t.Start();
            foreach (var juego in r.Juegos)
            {
                // Each set is created in its own try, so one rejected set becomes a warning tagged
                // with its Donde text while the others are still created and the transaction is
                // still committed.
                try { CreateSet(doc, juego); }
                catch (Exception ex) { avisos.Add(juego.Donde + Resources.Messages.gH() + ex.Message); }
            }
            t.Commit();
        }
        CurvasLeidas.Clear();
        MotivosCurva.Clear();
        // The summary is appended after the warnings from planning and creation. Over-limit length
        // notices are then added once each, since several sets of one run can produce the same
        // text.
        avisos.AddRange(BuildSummaryLines(r.Juegos));
        foreach (var juego in r.Juegos)
        {
            // LargoMaximo is used so that, for free-form sets, the longest individual bar is the
            // one checked, not the average.
            var av = LengthFormatter.FormatOverLimit(juego.Donde, juego.LargoMaximo);
            if (av != null && !avisos.Contains(av)) avisos.Add(av);
        }
        avisos.Add(Resources.Messages.bYS());
        if (r.Curvos > 0) avisos.Add(string.Format(Resources.Messages.bYs(), r.Curvos) + Resources.Messages.bYT());
        MelteLor.Comun.Informe.Mostrar(Resources.Messages.Dc(), string.Format(Resources.Messages.bYt(), r.Tramos, r.Descansos), avisos);
        // The command counts as successful if any run or landing was armed, even when some sets
        // failed during creation.
        return r.Tramos + r.Descansos > 0 ? Result.Succeeded : Result.Failed;
    }

    /// <summary>
    /// Roles decide preview colour and layer, summary grouping and order (by declaration order),
    /// and the wording in error messages.
    /// </summary>
    internal enum StairBarRole
    {
        Inferior,
        Reparticion,
        Superior,
    }

    /// <summary>
    /// Curvas is the shape of the first bar. Normal is the direction along which copies are laid
    /// out over Largo at a spacing no greater than Separacion. When Libres is set, each inner list
    /// is one complete free-form bar, and Cantidad and the length totals come from Libres instead.
    /// </summary>
    internal sealed record RebarBarSet(Stairs Anfitrion, RebarBarType Tipo, XYZ Normal, List<Curve> Curvas, double Separacion, double Largo, StairBarRole Rol, string Donde)
    {
        public List<List<Curve>> Libres { get; init; }
        /// <summary>
        /// Number of bars in a uniform layout is intervals plus one. For example, Largo 1.0 and
        /// Separacion 0.3 give ceil(3.33) + 1 = 5 bars. The 1e-9 keeps an exact multiple such as
        /// 0.9 / 0.3 from rounding up to an extra interval, giving 4 bars. A zero length or spacing
        /// gives a single bar.
        /// </summary>
        public int Cantidad => Libres is null ? (Largo <= 1e-6 || Separacion <= 1e-6 ? 1 : (int)Math.Ceiling(Largo / Separacion - 1e-9) + 1) : Libres.Count;
        /// <summary>
        /// Actual even pitch used in the preview. With Largo 1.0 and 5 bars it is 0.25, never more
        /// than Separacion. It is zero for free-form sets and single bars.
        /// </summary>
        public double Paso => Libres is null && Cantidad > 1 ? Largo / (Cantidad - 1) : 0;
        /// <summary>
        /// Average bar length for free-form sets, which vary bar to bar. BuildSummaryLines groups
        /// by this value.
        /// </summary>
        public double LargoBarra => Libres is not null && Libres.Count > 0 ? Libres.Average(l => l.Sum(c => c.Length)) : Curvas.Sum(c => c.Length);
        /// <summary>
        /// Longest single bar, checked against the length limit after creation.
        /// </summary>
        public double LargoMaximo => Libres is not null && Libres.Count > 0 ? Libres.Max(l => l.Sum(c => c.Length)) : Curvas.Sum(c => c.Length);
        /// <summary>
        /// Total steel length: count times the shape length for uniform sets, or the exact sum of
        /// every bar for free-form sets.
        /// </summary>
        public double LargoTotal => Libres is null ? Cantidad * Curvas.Sum(c => c.Length) : Libres.Sum(l => l.Sum(c => c.Length));
    }

    // ---- vista 3D ----

    private sealed class StairsViewBuilder
    {
        /// <summary>
        /// Converts Revit feet to metres for the WPF viewer.
        /// </summary>
        private const double M = 0.3048;
        private static readonly System.Windows.Media.Color Concreto = System.Windows.Media.Color.FromRgb(0x9A, 0xA3, 0xAE), ColorApoyo = System.Windows.Media.Color.FromRgb(0x6E, 0x7A, 0x88);
        private static readonly System.Windows.Media.Color Inferior = System.Windows.Media.Color.FromRgb(0xF2, 0xA0, 0x2B), Superior = System.Windows.Media.Color.FromRgb(0xF0, 0x5A, 0x6E), Reparticion = System.Windows.Media.Color.FromRgb(0x86, 0xD9, 0x6A);
        /// <summary>
        /// Centre of the stair's bounding box; every preview point is expressed relative to it, so
        /// the scene is centred. It is zero when the stair has no box.
        /// </summary>
        private readonly XYZ _origen;
        /// <summary>
        /// 0 when the first run's box is at least as wide in X as in Y, otherwise 90. It stays null
        /// when there is no run or no box.
        /// </summary>
        private readonly double? _rumbo;
        /// <summary>
        /// Holds every static mesh of the scene, both stair concrete and support concrete, which
        /// BuildScene copies on each refresh.
        /// </summary>
        private readonly System.Collections.Generic.List<Visor3DMalla> _concreto = new();

        public StairsViewBuilder(Autodesk.Revit.DB.Document doc, Stairs escalera)
        {
            var b = escalera.get_BoundingBox(null);
            _origen = b is null ? XYZ.Zero : (b.Min + b.Max) / 2;
            // el rumbo del visor coincide con el del primer tramo
            var t = escalera.GetStairsRuns().Select(doc.GetElement).FirstOrDefault()?.get_BoundingBox(null);
            if (t is not null) _rumbo = t.Max.X - t.Min.X >= t.Max.Y - t.Min.Y ? 0 : 90;
            // Runs and landings are drawn with their full solids at 0.22 opacity; elements that do
            // not resolve are skipped.
            foreach (var s in escalera.GetStairsRuns().Concat(escalera.GetStairsLandings()).Select(doc.GetElement).Where(e => e is not null).SelectMany(GetSolids)) AddMesh(s, Concreto, 0.22, Visor3DCapa.Concreto);
            if (b is null) return;
            // concreto de los apoyos cercanos, recortado a la caja ampliada de la escalera
            const double sobra = 2.5;
            var min = b.Min - new XYZ(sobra, sobra, sobra);
            var max = b.Max + new XYZ(sobra, sobra, sobra);
            Solid caja = null;
            try
            {
                var curvas = new System.Collections.Generic.List<Curve> { Line.CreateBound(new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z)), Line.CreateBound(new XYZ(max.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z)), Line.CreateBound(new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z)), Line.CreateBound(new XYZ(min.X, max.Y, min.Z), new XYZ(min.X, min.Y, min.Z)) };
                // If the box solid cannot be built, caja stays null and nearby supports are drawn
                // whole instead of cut.
                caja = GeometryCreationUtilities.CreateExtrusionGeometry(new System.Collections.Generic.List<CurveLoop> { CurveLoop.Create(curvas) }, XYZ.BasisZ, max.Z - min.Z);
            }
            catch { }
            var filtro = new ElementMulticategoryFilter(new System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory> { Autodesk.Revit.DB.BuiltInCategory.OST_Floors, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFoundation, Autodesk.Revit.DB.BuiltInCategory.OST_Walls, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns });
            // Floors, framing, foundations, walls and columns whose bounding boxes touch the
            // enlarged outline are intersected with the box. A failed intersection drops that
            // solid, and results with near-zero volume are not drawn.
            foreach (var otro in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(filtro).WherePasses(new BoundingBoxIntersectsFilter(new Autodesk.Revit.DB.Outline(min, max))))
                foreach (var solido in GetSolids(otro))
                {
                    var s = solido;
                    if (caja is not null)
                        try { s = BooleanOperationsUtils.ExecuteBooleanOperation(solido, caja, BooleanOperationsType.Intersect); }
                        catch { s = null; }
                    if (s is not null && s.Volume > 1e-6) AddMesh(s, ColorApoyo, 0.10, Visor3DCapa.Apoyos);
                }
        }

        /// <summary>
        /// Example: a point 3.28 ft above the origin maps to Z of about 1.0 m.
        /// </summary>
        private System.Windows.Media.Media3D.Point3D ToPoint(XYZ p) => new((p.X - _origen.X) * M, (p.Y - _origen.Y) * M, (p.Z - _origen.Z) * M);

        /// <summary>
        /// Merges all faces of one solid into a single mesh. Each face's vertex indices start at
        /// zero, so they are shifted by the number of points already added. Faces that fail to
        /// triangulate are skipped, and a solid with no triangles adds nothing.
        /// </summary>
        private void AddMesh(Solid s, System.Windows.Media.Color color, double opacidad, Visor3DCapa capa)
        {
            var puntos = new System.Collections.Generic.List<System.Windows.Media.Media3D.Point3D>();
            var tris = new System.Collections.Generic.List<int>();
            foreach (Face face in s.Faces)
            {
                Mesh mesh;
                try { mesh = face.Triangulate(); }
                catch { continue; }
                if (mesh is null) continue;
                var baseIdx = puntos.Count;
                foreach (var v in mesh.Vertices) puntos.Add(ToPoint(v));
                for (var i = 0; i < mesh.NumTriangles; i++)
                {
                    var t = mesh.get_Triangle(i);
                    tris.Add(baseIdx + (int)t.get_Index(0));
                    tris.Add(baseIdx + (int)t.get_Index(1));
                    tris.Add(baseIdx + (int)t.get_Index(2));
                }
            }
            if (tris.Count > 0) _concreto.Add(new Visor3DMalla { Puntos = puntos, Triangulos = tris, Color = color, Opacidad = opacidad, Capa = capa });
        }

        /// <summary>
        /// Rebuilt on every preview refresh from the fixed concrete meshes plus one tube per bar.
        /// </summary>
        public Visor3DEscena BuildScene(System.Collections.Generic.List<RebarBarSet> juegos)
        {
            var e = new Visor3DEscena { Rumbo = _rumbo };
            e.Mallas.AddRange(_concreto);
            foreach (var j in juegos)
            {
                // The polyline is the first curve's start followed by every curve's end, which
                // relies on the curves forming one connected chain.
                var path = new System.Collections.Generic.List<XYZ> { j.Curvas[0].GetEndPoint(0) };
                path.AddRange(j.Curvas.Select(c => c.GetEndPoint(1)));
                var color = j.Rol == StairBarRole.Reparticion ? Reparticion : j.Rol == StairBarRole.Superior ? Superior : Inferior;
                var capa = j.Rol == StairBarRole.Reparticion ? Visor3DCapa.Reparticion : Visor3DCapa.Refuerzo;
                // Tube radius is 80% of the bar's model diameter in metres, with a floor of 0.009
                // m. A diameter of 0.05 ft gives 0.05 × 0.3048 × 0.8 ≈ 0.0122 m, while 0.03 ft
                // would give 0.0073 m and is raised to 0.009 m.
                var radio = Math.Max(0.009, j.Tipo.BarModelDiameter * M * 0.8);
                // Free-form sets already hold every bar's own path, so each non-empty bar is drawn
                // as is and the uniform copy loop is skipped.
                if (j.Libres is not null)
                {
                    foreach (var libre in j.Libres.Where(l => l.Count > 0))
                    {
                        var pts = new System.Collections.Generic.List<XYZ> { libre[0].GetEndPoint(0) };
                        pts.AddRange(libre.Select(c => c.GetEndPoint(1)));
                        e.Tubos.Add(new Visor3DTubo { Puntos = pts.Select(ToPoint).ToList(), Radio = radio, Color = color, Capa = capa });
                    }
                    continue;
                }
                // Uniform sets are drawn as Cantidad copies shifted along Normal by the even
                // pitch, with at most 400 tubes per set to bound preview size.
                for (var i = 0; i < j.Cantidad && i < 400; i++)
                {
                    var off = j.Normal * (i * j.Paso);
                    e.Tubos.Add(new Visor3DTubo { Puntos = path.Select(p => ToPoint(p + off)).ToList(), Radio = radio, Color = color, Capa = capa });
                }
            }
            return e;
        }
    }

    // ---- cálculo ----

    internal sealed record RebarSettings(RebarBarType LowerBarType, double LowerSpacing, RebarBarType TransverseBarType, double TransverseSpacing, double AnchorageLength, RebarBarType TopBarType, double TopSpacing, double TopLength, bool Descansos, double Rec);

    /// <summary>
    /// Curvos counts curved runs, which are also included in Tramos.
    /// </summary>
    internal sealed record RebarPlan(System.Collections.Generic.List<RebarBarSet> Juegos, System.Collections.Generic.List<string> Avisos, int Tramos, int Descansos, int Curvos = 0);

    /// <summary>Lista del despiece real: qué se piensa pedir a ferralla,
    /// agrupado por rol, tipo y largo, antes de confirmar. Las barras curvas se contabilizan
    /// aparte de las rectas porque hay que medirlas por separado.</summary>
    internal static System.Collections.Generic.List<string> BuildSummaryLines(System.Collections.Generic.List<RebarBarSet> juegos)
    {
        // An empty list yields no header or total, so callers can append the result
        // unconditionally.
        if (juegos.Count == 0) return new System.Collections.Generic.List<string>();
        // Groups by role, type name, bar length rounded to whole centimetres, and whether the set
        // is free-form. For example, two lower sets of one type with bars of 9.84 ft (299.9 cm,
        // rounded to 300) merge into a single row.
        var filas = juegos
            .GroupBy(j => (j.Rol, j.Tipo.Name, Math.Round(j.LargoBarra * 30.48), j.Libres is not null))
            .OrderBy(g => g.Key.Rol).ThenBy(g => g.Key.Name)
            .Select(g =>
            {
                var cant = g.Sum(j => j.Cantidad);
                // Reports the widest spacing in the group in centimetres.
                var sepMaxCm = g.Max(j => j.Separacion) * 30.48;
                // Uniform rows multiply the count by the rounded length converted to metres (cm /
                // 100). Free-form rows use the exact summed LargoTotal, because their bars differ
                // in length. For example, 11 bars at 300 cm report 3.00 m each and 33.00 m in
                // total.
                return !g.Key.Item4
                    ? string.Format(Resources.Messages.CgV(), RoleHeading(g.Key.Rol), g.Key.Name, sepMaxCm, cant, g.Key.Item3 / 100, cant * g.Key.Item3 / 100)
                    : string.Format(Resources.Messages.Cgv(), RoleHeading(g.Key.Rol), g.Key.Name, sepMaxCm, cant, g.Key.Item3 / 100, g.Sum(j => j.LargoTotal) * 0.3048);
            })
            .ToList();
        // The grand total uses exact lengths, so it can differ slightly from the sum of the
        // rounded rows.
        var total = juegos.Sum(j => j.LargoTotal) * 0.3048;
        filas.Insert(0, Resources.Messages.bYU());
        filas.Add(string.Format(Resources.Messages.bYu(), total));
        return filas;
    }

    internal static string RoleHeading(StairBarRole r) => r == StairBarRole.Reparticion ? Resources.Messages.bYq() : r == StairBarRole.Superior ? Resources.Messages.gK() : Resources.Messages.gk();

    private static RebarSettings ReadSettings(Formulario f)
    {
        // Every field is read back by the same label key used to build it in Ejecutar. When no top
        // type is chosen, the lower type is used.
        var bL = f.LeerElemento<RebarBarType>(Resources.Messages.bYI()); var bT = f.LeerElemento<RebarBarType>(Resources.Messages.bYj()); var bS = f.LeerElemento<RebarBarType>(Resources.Messages.bYM()) ?? bL;
        // Any negative raw entry becomes the -1 sentinel for an automatic top length; otherwise
        // the centimetre value is converted to feet.
        var lss = f.LeerNumero(Resources.Messages.bYn()) < 0 ? -1 : f.LeerCmEnPies(Resources.Messages.bYn());
        // Anchorage is clamped at zero. A cover of zero is passed through unchanged and later
        // replaced by the host cover in BuildPlan.
        return new RebarSettings(bL, f.LeerCmEnPies(Resources.Messages.bYJ()), bT, f.LeerCmEnPies(Resources.Messages.bYk()), Math.Max(0, f.LeerCmEnPies(Resources.Messages.bYL())), bS, f.LeerCmEnPies(Resources.Messages.bYN()), lss, f.LeerSiNo(Resources.Messages.bYo()), f.LeerCmEnPies(Resources.Messages.bYp()));
    }

    /// <summary>Recorre las escaleras y recopila los juegos de barras a crear.</summary>
    private static RebarPlan BuildPlan(Autodesk.Revit.DB.Document doc, System.Collections.Generic.List<Stairs> escaleras, RebarSettings p)
    {
        // Runs per stair, collecting bar sets and warnings into shared lists that every arming
        // method appends to.
        var juegos = new System.Collections.Generic.List<RebarBarSet>();
        var avisos = new System.Collections.Generic.List<string>();
        var tramos = 0; var descansos = 0; var curvos = 0;
        // Any unset bar type yields one warning and an empty plan, so the preview still shows text
        // instead of failing.
        if (p.LowerBarType is null || p.TransverseBarType is null || p.TopBarType is null) { avisos.Add(Resources.Messages.bYR()); return new RebarPlan(juegos, avisos, 0, 0); }
        foreach (var stair in escaleras)
        {
            // Stairs that Revit does not accept as rebar hosts are reported and skipped whole.
            if (!RebarHostData.IsValidHost(stair)) { avisos.Add(string.Format(Resources.Messages.bYV(), stair.Id)); continue; }
            // A positive cover from the form wins. Otherwise the host's common cover distance is
            // used, and failing that a fixed 0.066 ft.
            var rec = p.Rec > 0 ? p.Rec : RebarHostData.GetRebarHostData(stair)?.GetCommonCoverType()?.CoverDistance ?? 0.066;
            foreach (var runId in stair.GetStairsRuns())
            {
                var run = doc.GetElement(runId) as StairsRun;
                // Anything other than a straight run goes to the curved path. An element that does
                // not resolve to a StairsRun goes to the straight branch, whose try reports any
                // failure.
                if (run is not null && run.StairsRunStyle != StairsRunStyle.Straight)
                {
                    // Geometry is read once per run per command call. When it cannot be read, the
                    // run is reported with the reason and skipped.
                    var curva = ReadCurvedGeometry(run, out var motivo);
                    if (curva is null) { avisos.Add(string.Format(Resources.Messages.bYv(), runId, motivo)); continue; }
                    try
                    {
                        // A curved run counts toward both totals. An exception from one run
                        // becomes a warning, and the remaining runs still get processed.
                        if (ArmCurvedRun(doc, stair, curva, p, rec, avisos, juegos)) { tramos++; curvos++; }
                        else avisos.Add(string.Format(Resources.Messages.bYW(), runId));
                    }
                    catch (Exception ex) { avisos.Add(string.Format(Resources.Messages.bYw(), runId, ex.Message)); }
                }
                else
                {
                    try
                    {
                        if (ArmStraightRun(doc, stair, (StairsRun)doc.GetElement(runId), p.LowerBarType, p.LowerSpacing, p.TransverseBarType, p.TransverseSpacing, rec, p.AnchorageLength, p.TopBarType, p.TopSpacing, p.TopLength, avisos, juegos)) tramos++;
                        else avisos.Add(string.Format(Resources.Messages.bYX(), runId));
                    }
                    catch (Exception ex) { avisos.Add(string.Format(Resources.Messages.bYw(), runId, ex.Message)); }
                }
            }
            // Landings are armed only when the option is set. A landing that returns false is
            // neither counted nor reported.
            if (p.Descansos)
                foreach (var landingId in stair.GetStairsLandings())
                    try { if (ArmLanding(doc, stair, (StairsLanding)doc.GetElement(landingId), p.LowerBarType, p.LowerSpacing, p.TransverseBarType, p.TransverseSpacing, rec, juegos)) descansos++; }
                    catch (Exception ex) { avisos.Add(string.Format(Resources.Messages.bYx(), landingId, ex.Message)); }
        }
        return new RebarPlan(juegos, avisos, tramos, descansos, curvos);
    }

    /// <summary>
    /// Free-form sets go to their own path. Other sets become one shape-driven rebar from the first
    /// bar's curves, laid out along Normal.
    /// </summary>
    private static void CreateSet(Autodesk.Revit.DB.Document doc, RebarBarSet juego)
    {
        if (juego.Libres is not null) { CreateFreeFormSet(doc, juego); return; }
        var rebar = MallaArea.Barras(doc, juego.Tipo, juego.Anfitrion, juego.Normal, juego.Curvas);
        // A zero Largo leaves the single bar without a layout, which is how curved transverse bars
        // are created one per set.
        if (juego.Largo > 1e-6)
            rebar.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(juego.Separacion, juego.Largo, true, true, true);
        // Every created rebar gets the same partition value, including both free-form paths below.
        rebar.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.NUMBER_PARTITION_PARAM)?.Set(Resources.Messages.YZ());
    }

    private static void CreateFreeFormSet(Autodesk.Revit.DB.Document doc, RebarBarSet juego)
    {
        // The first attempt creates all bars of the set as one free-form rebar.
        var libres = juego.Libres.Select(l => (System.Collections.Generic.IList<Curve>)l).ToList();
        // If Revit rejects the group, each bar is tried alone, so a single bad bar does not lose
        // the rest.
        var rebar = TryCreateFreeForm(doc, juego, libres, out var motivo);
        if (rebar is not null) rebar.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.NUMBER_PARTITION_PARAM)?.Set(Resources.Messages.YZ());
        else
        {
            var rechazadas = 0;
            foreach (var l in libres)
            {
                var r = TryCreateFreeForm(doc, juego, new System.Collections.Generic.List<System.Collections.Generic.IList<Curve>> { l }, out motivo);
                if (r is not null) r.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.NUMBER_PARTITION_PARAM)?.Set(Resources.Messages.YZ());
                else rechazadas++;
            }
            // Bars created individually stay in the model. The exception reports how many of how
            // many were rejected, the role and the last reason, and Ejecutar turns it into a
            // warning.
            if (rechazadas > 0) throw new System.InvalidOperationException(string.Format(Resources.Messages.bYY(), rechazadas, libres.Count, RoleName(juego.Rol), motivo));
        }
    }

    private static string RoleName(StairBarRole r) => r == StairBarRole.Reparticion ? Resources.Messages.bEZ() : r == StairBarRole.Superior ? Resources.Messages.gc() : Resources.Messages.gD();

    private static Rebar TryCreateFreeForm(Autodesk.Revit.DB.Document doc, RebarBarSet juego, System.Collections.Generic.IList<System.Collections.Generic.IList<Curve>> curves, out string motivo)
    {
        // Revit reports through the validation result whether the curves were accepted.
        var rebar = Rebar.CreateFreeForm(doc, juego.Tipo, juego.Anfitrion, curves, out RebarFreeFormValidationResult validez);
        // Maps the known validation results to messages; any other result embeds the enum name.
        // The reason is set even on success, where callers ignore it.
        motivo = validez == RebarFreeFormValidationResult.CurvesOutsideHost ? Resources.Messages.bYy()
            : validez == RebarFreeFormValidationResult.CurveLoopsNormalMismatch ? Resources.Messages.bYZ()
            : validez == RebarFreeFormValidationResult.CurvesNotCoplanar || validez == RebarFreeFormValidationResult.CurvesDoNotFormAContinuousLoop ? Resources.Messages.bYz()
            : Resources.Messages.byA() + validez + Resources.Messages.Sc();
        // Only a Success result returns the rebar; any other result returns null.
        return validez == RebarFreeFormValidationResult.Success ? rebar : null;
    }

    /// <summary>Lee una sola vez por tramo la geometría helicoidal del tramo curvo y el
    /// motivo por el que no pudo leerse.</summary>
    private static SpiralStairGeometry ReadCurvedGeometry(StairsRun run, out string motivo)
    {
        // Only the first request for a run id calls SpiralStairGeometry.Create, and a null
        // geometry is stored too. Preview refreshes and the final plan therefore share one read.
        if (!CurvasLeidas.TryGetValue(run.Id, out var geom))
        {
            geom = SpiralStairGeometry.Create(run, out var m);
            CurvasLeidas[run.Id] = geom; MotivosCurva[run.Id] = m;
        }
        // An empty stored reason is replaced by a generic message, so warnings always carry some
        // text.
        motivo = MotivosCurva.TryGetValue(run.Id, out var trasBuscar) && trasBuscar.Length > 0 ? trasBuscar : Resources.Messages.bEk();
        return geom;
    }

    /// <summary>
    /// Same count rule as RebarBarSet.Cantidad. Example: a length of 10 ft at 0.82 ft spacing gives
    /// ceil(12.2) + 1 = 14 bars, and a zero length or spacing gives 1.
    /// </summary>
    private static int CountBars(double largo, double paso) => largo <= 1e-6 || paso <= 1e-6 ? 1 : (int)Math.Ceiling(largo / paso - 1e-9) + 1;

    /// <summary>Arma un tramo curvo con barras libres que siguen la hélice de la losa.</summary>
    private static bool ArmCurvedRun(Autodesk.Revit.DB.Document doc, Stairs stair, SpiralStairGeometry geom, RebarSettings p, double rec, System.Collections.Generic.List<string> avisos, System.Collections.Generic.List<RebarBarSet> juegos)
    {
        var barraL = p.LowerBarType;
        var barraT = p.TransverseBarType;
        var barraS = p.TopBarType;
        // The profile along the path radius drives the transverse and top bars. Without it the run
        // is reported as not armed.
        var perfil = geom.GetProfile(geom.PathRadius);
        if (perfil is null) return false;
        // Radial width left for bars after cover on the inner and outer sides. A width at or below
        // the fixed minimum throws, and BuildPlan reports it per run.
        var ancho = geom.OuterRadius - geom.InnerRadius - 2 * rec;
        if (ancho <= 0.16404199475065617) throw new System.InvalidOperationException(Resources.Messages.bya());
        var dbL = barraL.BarModelDiameter;
        var dbT = barraT.BarModelDiameter;
        var dbS = barraS.BarModelDiameter;
        // Depths measured up from the soffit. The lower bar centre sits at cover plus half its
        // diameter, and the transverse bar rests on it. Example: cover 0.1, lower diameter 0.04
        // and transverse diameter 0.03 give 0.12 and 0.155.
        var zInf = rec + dbL / 2;
        var zRep = rec + dbL + dbT / 2;
        var donde = string.Format(Resources.Messages.byB(), geom.Run.Id);
        // Support solids come from structural elements within anchorage plus 1 ft of the run, plus
        // the stair's landings. If the run has no box the list stays empty, and every anchorage
        // leg then fails with a warning.
        var caja = geom.Run.get_BoundingBox(null);
        var apoyos = new System.Collections.Generic.List<Solid>();
        if (caja is not null)
        {
            var holgura = p.AnchorageLength + 1;
            var cerca = new BoundingBoxIntersectsFilter(new Autodesk.Revit.DB.Outline(caja.Min - new XYZ(holgura, holgura, holgura), caja.Max + new XYZ(holgura, holgura, holgura)));
            var filtro = new ElementMulticategoryFilter(new System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory> { Autodesk.Revit.DB.BuiltInCategory.OST_Floors, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFoundation, Autodesk.Revit.DB.BuiltInCategory.OST_Walls, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns });
            apoyos = new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(filtro).WherePasses(cerca).SelectMany(GetSolids)
                .Concat(stair.GetStairsLandings().Select(doc.GetElement).SelectMany(GetSolids))
                .ToList();
        }
        // Concrete tested by IsInsideConcrete: the run's own solids plus every support found.
        var concreto = geom.Solidos.Concat(apoyos).ToList();
        // Minimum vertical room kept between lower and top legs inside a support: the top bar
        // diameter plus a fixed clearance.
        var gap = dbS + 0.08202099737532809;
        // Shared with BuildLeg, which resets and sets it. BuildArcBar reads it right after each
        // BuildLeg call to choose the thin-slab warning, so the two calls must stay adjacent.
        var delgado = false;

        var inferiores = new System.Collections.Generic.List<System.Collections.Generic.List<Curve>>();
        var sinPerfil = 0;
        // One lower bar per radial position, each following the helix at its own radius with
        // anchorage legs at both ends.
        foreach (var radio in SpacingPositions(p.LowerSpacing))
        {
            var g = geom.GetProfile(radio);
            if (g is null) { sinPerfil++; continue; }
            // Cover along the bar is turned into a parameter offset by dividing by Paso3D, the
            // helix length per unit of parameter.
            var fiA = g.StartFactor + rec / g.Paso3D;
            var fiB = g.EndFactor - rec / g.Paso3D;
            var barra = BuildArcBar(radio, g, zInf, fiA, fiB, p.AnchorageLength, p.AnchorageLength, false, barraL);
            if (barra != null) inferiores.Add(barra);
        }
        // Without a single lower bar, the run is reported as not armed and no other bars are
        // added.
        if (inferiores.Count == 0) return false;
        // Radii whose profile could not be evaluated are counted and reported once.
        if (sinPerfil > 0) AddWarning(string.Format(Resources.Messages.byb(), donde, sinPerfil));
        // One free-form set holds all lower bars. The first bar only fills the shape field, and
        // Largo 0 leaves layout to Libres.
        juegos.Add(new RebarBarSet(stair, barraL, XYZ.BasisZ, inferiores[0], p.LowerSpacing, 0, StairBarRole.Inferior, donde) { Libres = inferiores });

        // Transverse bars are straight radial lines from the inner to the outer covered radius.
        var rIn = geom.InnerRadius + rec;
        var rOut = geom.OuterRadius - rec;
        var perfilIn = geom.GetProfile(rIn);
        var perfilOut = geom.GetProfile(rOut);
        var fi0 = perfil.StartFactor + rec / perfil.Paso3D;
        var fi1 = perfil.EndFactor - rec / perfil.Paso3D;
        // The count comes from the helix length along the path profile between covers. The loop
        // does not run when the covers overlap the range.
        for (int total = CountBars((fi1 - fi0) * perfil.Paso3D, p.TransverseSpacing), i = 0; i < total && fi1 > fi0; i++)
        {
            // Bars are evenly spread from fi0 to fi1, and a single bar goes to the middle of the
            // range.
            var fi = total == 1 ? (fi0 + fi1) / 2 : fi0 + (fi1 - fi0) * i / (total - 1);
            // Each end sits at its own edge profile's height plus the ArcLength offset for zRep;
            // the path profile stands in when an edge profile is null.
            var zIn = (perfilIn ?? perfil).Evaluate(fi) + (perfilIn ?? perfil).ArcLength(zRep);
            var zOut = (perfilOut ?? perfil).Evaluate(fi) + (perfilOut ?? perfil).ArcLength(zRep);
            var desde = geom.PointAt(rIn, fi, zIn);
            var hasta = geom.PointAt(rOut, fi, zOut);
            // Each transverse bar is its own set with Largo 0, so CreateSet makes it as a single
            // shape-driven bar, with its Normal along the local tangent.
            juegos.Add(new RebarBarSet(stair, barraT, geom.TangentAt(fi), new System.Collections.Generic.List<Curve> { Line.CreateBound(desde, hasta) }, p.TransverseSpacing, 0, StairBarRole.Reparticion, donde));
        }

        // A negative top length means a quarter of the helix length along the path.
        var largoSup = p.TopLength < 0 ? (perfil.EndFactor - perfil.StartFactor) * perfil.Paso3D / 4 : p.TopLength;
        var zSup = perfil.Espesor - rec - dbS / 2;
        // Top bars are placed only when their depth stays above the transverse layer by one bar
        // diameter. Otherwise the thickness in centimetres is reported.
        if (largoSup > 0 && zSup > zRep + dbS)
        {
            var arranque = new System.Collections.Generic.List<System.Collections.Generic.List<Curve>>();
            var llegada = new System.Collections.Generic.List<System.Collections.Generic.List<Curve>>();
            foreach (var radio in SpacingPositions(p.TopSpacing))
            {
                var g = geom.GetProfile(radio);
                if (g is null) continue;
                // Each radius uses its own profile thickness when that is positive, and the path
                // thickness otherwise.
                var z = (g.Espesor > 0 ? g.Espesor : perfil.Espesor) - rec - dbS / 2;
                var fiA = g.StartFactor + rec / g.Paso3D;
                var fiB = g.EndFactor - rec / g.Paso3D;
                // The top length is turned into a parameter span for this radius.
                var dfi = largoSup / g.Paso3D;
                // The start bar runs from the first covered point, anchored only at its start. The
                // clamps keep both top bars inside the covered range when the run is shorter than
                // the top length.
                var ini = BuildArcBar(radio, g, z, fiA, Math.Min(fiB, fiA + dfi), p.AnchorageLength, 0, true, barraS);
                if (ini != null) arranque.Add(ini);
                var fin = BuildArcBar(radio, g, z, Math.Max(fiA, fiB - dfi), fiB, 0, p.AnchorageLength, true, barraS);
                if (fin != null) llegada.Add(fin);
            }
            // Start and end top bars form two separate free-form sets, and an empty group adds no
            // set.
            if (arranque.Count > 0)
                juegos.Add(new RebarBarSet(stair, barraS, XYZ.BasisZ, arranque[0], p.TopSpacing, 0, StairBarRole.Superior, donde) { Libres = arranque });
            if (llegada.Count > 0)
                juegos.Add(new RebarBarSet(stair, barraS, XYZ.BasisZ, llegada[0], p.TopSpacing, 0, StairBarRole.Superior, donde) { Libres = llegada });
        }
        else if (largoSup > 0)
            avisos.Add(string.Format(Resources.Messages.byC(), donde, perfil.Espesor * 30.48));
        return true;

        // Many bars hit the same leg problem, so each warning text is added only once.
        void AddWarning(string aviso) { if (!avisos.Contains(aviso)) avisos.Add(aviso); }

        // Tests only the straight chord between a curve's endpoints, which is enough for the short
        // chords BuildArcBar creates.
        bool IsClearCurve(Curve c) => IsInsideConcrete(c.GetEndPoint(0), c.GetEndPoint(1), concreto);

        // Prolonga la barra en un extremo hacia el apoyo: primero siguiendo la hélice hasta la
        // altura útil del apoyo; si no cabe, con un codo vertical y un tramo recto.
        System.Collections.Generic.List<Curve> BuildLeg(XYZ inicio, XYZ extremo, Func<double, (System.Collections.Generic.List<Curve>, XYZ)?> seguir,
            double hw, bool superior, double db, RebarBarType barraLeg)
        {
            // Cleared on every call, so a value from an earlier leg never leaks into the next
            // warning.
            delgado = false;
            // Looks for support concrete under or over the point one leg length beyond the bar
            // end, nearest to the bar's height.
            var apoyo = FindSupportRange(apoyos, inicio + extremo * hw, inicio.Z);
            if (apoyo is null) return null;
            // Allowed band for this bar's centre inside the support. The bottom leaves room for
            // cover and both bottom layers, and the top leaves cover.
            var lo = apoyo.Value.Item1 + rec + dbL + dbT + db / 2;
            var hi = apoyo.Value.Item2 - rec - db / 2;
            // A top bar that cannot keep the clearance above the bottom layers is dropped and
            // flagged as thin.
            if (hi - lo < gap && superior)
            {
                delgado = true;
                return null;
            }
            // Target height: the middle of a too-narrow band; otherwise the bar's own height
            // clamped so that top bars stay at least gap above lo and lower bars at least gap
            // below hi. Example: lo 1.0, hi 2.0, gap 0.2 and a lower bar at 0.5 give 1.0.
            var opt = hi - lo < gap ? (lo + hi) / 2 : superior ? Math.Min(Math.Max(inicio.Z, lo + gap), hi) : Math.Min(Math.Max(inicio.Z, lo), hi - gap);
            // First choice is to keep following the helix until it reaches the target height. This
            // applies only when the height must change by more than 0.003 ft.
            if (Math.Abs(opt - inicio.Z) > 0.003 && seguir(opt) is { } cuna && cuna.Item1.Count > 0)
            {
                var finCuna = cuna.Item1[cuna.Item1.Count - 1].GetEndPoint(1);
                // The helix continuation is accepted only if every chord and the straight tail
                // along the reached tangent lie inside concrete.
                if (cuna.Item1.All(IsClearCurve) && IsInsideConcrete(finCuna, finCuna + cuna.Item2 * hw, concreto))
                    return new System.Collections.Generic.List<Curve>(cuna.Item1) { Line.CreateBound(finCuna, finCuna + cuna.Item2 * hw) };
            }
            // The height rise needed for a bend is at least the bend diameter plus the bar
            // diameter, and never less than the fixed minimum.
            var salto = Math.Max(barraLeg.StandardBendDiameter + db, 0.16404199475065617);
            var apice = new XYZ(inicio.X, inicio.Y, opt);
            // With no meaningful height change, or a short one whose straight extension already
            // lies in concrete, the tail leaves from the bar end with no bend. A short change that
            // needs a bend gives no leg at all.
            if (Math.Abs(opt - inicio.Z) <= 0.003 || Math.Abs(opt - inicio.Z) < salto && IsInsideConcrete(inicio, inicio + extremo * hw, concreto))
                apice = inicio;
            else if (Math.Abs(opt - inicio.Z) < salto)
                return null;
            // Both the vertical rise and the tail must lie in concrete, or the bar is left
            // unanchored on this side.
            if (!IsInsideConcrete(apice, apice + extremo * hw, concreto) || !IsInsideConcrete(inicio, apice, concreto)) return null;
            var curvasSubida = new System.Collections.Generic.List<Curve>();
            // The vertical piece is omitted when the apex is the bar end itself.
            if (!apice.IsAlmostEqualTo(inicio)) curvasSubida.Add(Line.CreateBound(inicio, apice));
            curvasSubida.Add(Line.CreateBound(apice, apice + extremo * hw));
            return curvasSubida;
        }

        // Builds one bar as a chain of straight chords along the helix at radius rArco and depth
        // aplome, with optional legs at either end.
        System.Collections.Generic.List<Curve> BuildArcBar(double rArco, Helix g, double aplome, double fiA, double fiB, double hwInf, double hwSup, bool superior, RebarBarType barraArco)
        {
            // A parameter span under 0.001 yields no bar, which callers skip.
            if (fiB - fiA < 0.001) return null;
            // Depth above the soffit is applied as the ArcLength offset added to the profile
            // height at each point.
            var dz = g.ArcLength(aplome);
            // Angular step is the smaller of a fixed cap and the chord angle whose sagitta equals
            // a fixed tolerance, since sagitta = r(1 − cos(θ/2)) gives θ = 2·acos(1 − s/r). The
            // Max(−1, …) keeps acos defined when the radius is smaller than half the tolerance.
            var paso = Math.Min(0.06981317007977318, 2 * Math.Acos(Math.Max(-1, 1 - 0.006561679790026247 / rArco)));
            // At least two chords, joining n + 1 evenly spaced points.
            var n = Math.Max(2, (int)Math.Ceiling((fiB - fiA) / paso));
            var puntos = Enumerable.Range(0, n + 1).Select(k =>
            {
                var fi = fiA + (fiB - fiA) * k / n;
                return geom.PointAt(rArco, fi, g.Evaluate(fi) + dz);
            }).ToList();
            var curvas = new System.Collections.Generic.List<Curve>();
            for (var k = 0; k < n; k++) curvas.Add(Line.CreateBound(puntos[k], puntos[k + 1]));
            // The start leg is built outward from the first point against the tangent. It is then
            // reversed in order and direction so the chain runs from the leg tip into the bar. A
            // leg that cannot be built leaves the bar unanchored, with a warning.
            if (hwInf > 0)
            {
                var inf = BuildLeg(puntos[0], geom.TangentAt(fiA).Negate(), z => Cuna(z, fiA, true), hwInf, superior, barraArco.BarModelDiameter, barraArco);
                if (inf is null) AddWarning(delgado ? ThinSlabWarning(geom.Run.Id, Resources.Messages.VM()) : donde + Resources.Messages.CgW());
                else curvas.InsertRange(0, inf.AsEnumerable().Reverse().Select(c => c.CreateReversed()));
            }
            if (hwSup > 0)
            {
                // The end leg is built forward from the last point and already runs in chain
                // order.
                var sup = BuildLeg(puntos[n], geom.TangentAt(fiB), z => Cuna(z, fiB, false), hwSup, superior, barraArco.BarModelDiameter, barraArco);
                if (sup is null) AddWarning(delgado ? ThinSlabWarning(geom.Run.Id, Resources.Messages.Vm()) : donde + Resources.Messages.Cgw());
                else curvas.AddRange(sup);
            }
            return curvas;

            // Sigue la hélice desde el extremo hasta la cota pedida; si retrocede demasiado no se sigue.
            (System.Collections.Generic.List<Curve>, XYZ)? Cuna(double cota, double fiExtremo, bool haciaAtras)
            {
                // A flat profile never reaches another height, so the helix cannot be followed.
                if (Math.Abs(g.Slope) < 1e-6) return null;
                // Solves the linear profile relation Slope·fi + Intercept + dz = cota for the
                // parameter at the wanted height.
                var fiCota = (cota - dz - g.Intercept) / g.Slope;
                // That parameter must lie beyond the end in the leg's direction (before fiA for
                // the start leg); otherwise there is no continuation.
                if (haciaAtras ? fiCota >= fiExtremo - 1e-6 : fiCota <= fiExtremo + 1e-6) return null;
                // Continuations longer than a fixed helix length are rejected.
                if (Math.Abs(fiCota - fiExtremo) * g.Paso3D > 6.561679790026246) return null;
                // Uses the same angular step as the bar, so the continuation's chords match its
                // resolution.
                var m = Math.Max(1, (int)Math.Ceiling(Math.Abs(fiCota - fiExtremo) / paso));
                var tramo = new System.Collections.Generic.List<Curve>();
                var prev = geom.PointAt(rArco, fiExtremo, g.Evaluate(fiExtremo) + dz);
                for (var s = 1; s <= m; s++)
                {
                    var fis = fiExtremo + (fiCota - fiExtremo) * s / m;
                    var q = geom.PointAt(rArco, fis, g.Evaluate(fis) + dz);
                    tramo.Add(Line.CreateBound(prev, q));
                    prev = q;
                }
                // Also returns the tangent at the reached point, negated for the start side, so
                // the straight tail leaves outward.
                return (tramo, haciaAtras ? geom.TangentAt(fiCota).Negate() : geom.TangentAt(fiCota));
            }
        }

        System.Collections.Generic.List<double> SpacingPositions(double separacion)
        {
            // Count of positions across the covered width.
            var n = CountBars(ancho, separacion);
            // Radii evenly spread from the inner covered edge over the width, and a single bar in
            // the middle. Example: width 3 ft at 0.656 ft spacing gives 6 radii, 0.6 ft apart.
            return Enumerable.Range(0, n).Select(i => n != 1 ? geom.InnerRadius + rec + ancho * i / (n - 1) : geom.InnerRadius + rec + ancho / 2).ToList();
        }
    }

    private static System.Collections.Generic.IEnumerable<Solid> GetSolids(Element e)
    {
        // Fine detail level; the iterator is lazy, so each enumeration reads the element's
        // geometry again.
        var geo = e.get_Geometry(new Options { DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine });
        if (geo is null) yield break;
        foreach (var o in geo)
        {
            // Solids inside geometry instances are included through their instance geometry, and
            // near-zero-volume solids are skipped.
            if (o is Solid s && s.Volume > 1e-6) yield return s;
            else if (o is GeometryInstance gi) foreach (var s2 in gi.GetInstanceGeometry().OfType<Solid>()) if (s2.Volume > 1e-6) yield return s2;
        }
    }

    /// <summary>Arma un tramo recto siguiendo la cara inferior inclinada de la losa.</summary>
    private static bool ArmStraightRun(Autodesk.Revit.DB.Document doc, Stairs stair, StairsRun run, RebarBarType barraL, double sepL, RebarBarType barraT, double sepT, double rec, double anclaje, RebarBarType barraS, double sepS, double largoSup, System.Collections.Generic.List<string> avisos, System.Collections.Generic.List<RebarBarSet> juegos)
    {
        // The soffit is taken to be the largest planar face whose normal points downward but is
        // neither near-vertical nor near-horizontal. Without one the run is reported as not armed.
        var cara = GetSolids(run).SelectMany(s => s.Faces.OfType<PlanarFace>()).Where(f => f.FaceNormal.Z < -0.2 && f.FaceNormal.Z > -0.98).OrderByDescending(f => f.Area).FirstOrDefault();
        if (cara is null) return false;
        var nf = cara.FaceNormal;
        // Horizontal direction across the run width, perpendicular to the soffit normal.
        var ancho = nf.CrossProduct(XYZ.BasisZ).Normalize();
        // Direction up the slope within the soffit plane. It is flipped to point upward, so its Z
        // is always positive, and that keeps Extender's division by d.Z bounded.
        var pend = ancho.CrossProduct(nf).Normalize();
        if (pend.Z < 0) pend = -pend;
        // The soffit's edge endpoints, measured from the face origin, give the width range w0..w1
        // and the slope range lp0..lp1.
        var puntos = cara.GetEdgesAsCurveLoops().SelectMany(l => l).SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
        var o = cara.Origin;
        var w0 = puntos.Min(q => EnAncho(q));
        var w1 = puntos.Max(q => EnAncho(q));
        var lp0 = puntos.Min(q => EnPendiente(q));
        var lp1 = puntos.Max(q => EnPendiente(q));
        var zInf = rec + barraL.BarModelDiameter / 2;
        var zRep = rec + barraL.BarModelDiameter + barraT.BarModelDiameter / 2;
        // Slab thickness is the smallest depth, measured against the soffit normal, of tessellated
        // edge points beyond a fixed minimum. It falls back to 0.5 ft when no point qualifies.
        var espesor = GetSolids(run).SelectMany(s => s.Edges.Cast<Edge>()).SelectMany(e => e.Tessellate()).ToList().Select(q => Hondo(q)).Where(h => h > 0.16404199475065617).DefaultIfEmpty(0.5).Min();
        // Legs extend horizontally in the slope's plan direction, not along the slope.
        var horiz = new XYZ(pend.X, pend.Y, 0).Normalize();
        var solidosTramo = GetSolids(run).ToList();
        var caja = run.get_BoundingBox(null);
        // A run with no box throws, and BuildPlan reports it as a per-run warning.
        if (caja is null) throw new System.InvalidOperationException(Resources.Messages.byc());
        // Supports are searched within anchorage plus 1 ft of the run box, as in the curved case.
        var holgura = anclaje + 1;
        var cerca = new BoundingBoxIntersectsFilter(new Autodesk.Revit.DB.Outline(caja.Min - new XYZ(holgura, holgura, holgura), caja.Max + new XYZ(holgura, holgura, holgura)));
        var filtro = new ElementMulticategoryFilter(new System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory> { Autodesk.Revit.DB.BuiltInCategory.OST_Floors, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFoundation, Autodesk.Revit.DB.BuiltInCategory.OST_Walls, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns });
        var apoyos = new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(filtro).WherePasses(cerca).SelectMany(GetSolids)
            .Concat(stair.GetStairsLandings().Select(doc.GetElement).SelectMany(GetSolids))
            .ToList();
        var concreto = solidosTramo.Concat(apoyos).ToList();
        var gap = barraS.BarModelDiameter + 0.08202099737532809;
        var donde = string.Format(Resources.Messages.byB(), run.Id);
        // The lower set is one bar up the slope at the first covered width position, copied across
        // the covered width.
        juegos.Add(new RebarBarSet(stair, barraL, ancho, BuildBar(lp0 + rec, lp1 - rec, zInf, anclaje, anclaje, false, barraL.BarModelDiameter), sepL, w1 - w0 - 2 * rec, StairBarRole.Inferior, donde));
        // The distribution set is one bar across the width at the lowest covered slope position,
        // copied up the slope.
        juegos.Add(new RebarBarSet(stair, barraT, pend, new System.Collections.Generic.List<Curve> { Line.CreateBound(Punto(w0 + rec, lp0 + rec, zRep), Punto(w1 - rec, lp0 + rec, zRep)) }, sepT, lp1 - lp0 - 2 * rec, StairBarRole.Reparticion, donde));
        // A negative top length means a quarter of the slope length.
        var largo = largoSup < 0 ? (lp1 - lp0) / 4 : largoSup;
        var zSup = espesor - rec - barraS.BarModelDiameter / 2;
        // Top bars need their depth to stay above the transverse layer by one bar diameter.
        // Otherwise the thickness in centimetres is reported.
        if (largo > 0 && zSup > zRep + barraS.BarModelDiameter)
        {
            // The lower-end top bar is anchored only at its start and the upper-end one only at
            // its end. Both are clamped to the covered slope range.
            juegos.Add(new RebarBarSet(stair, barraS, ancho, BuildBar(lp0 + rec, Math.Min(lp1 - rec, lp0 + rec + largo), zSup, anclaje, 0, true, barraS.BarModelDiameter), sepS, w1 - w0 - 2 * rec, StairBarRole.Superior, donde));
            juegos.Add(new RebarBarSet(stair, barraS, ancho, BuildBar(Math.Max(lp0 + rec, lp1 - rec - largo), lp1 - rec, zSup, 0, anclaje, true, barraS.BarModelDiameter), sepS, w1 - w0 - 2 * rec, StairBarRole.Superior, donde));
        }
        else if (largo > 0)
            avisos.Add(string.Format(Resources.Messages.byD(), run.Id, espesor * 30.48));
        return true;

        // Local coordinates relative to the soffit origin: across the width and up the slope.
        double EnAncho(XYZ q) => (q - o).DotProduct(ancho);
        double EnPendiente(XYZ q) => (q - o).DotProduct(pend);
        // Depth into the slab. Positive values lie above the soffit, because nf points out of the
        // slab's underside.
        double Hondo(XYZ q) => -(q - o).DotProduct(nf);
        // Maps width, slope distance and depth back to a model point, with depth going into the
        // slab.
        XYZ Punto(double w, double lp, double zi) => o + ancho * w + pend * lp - nf * zi;

        void AddWarning(string aviso) { if (!avisos.Contains(aviso)) avisos.Add(aviso); }

        // Barra a lo largo de la pendiente, prolongada en sus extremos hacia los apoyos.
        System.Collections.Generic.List<Curve> BuildBar(double lpA, double lpB, double zi, double hwIni, double hwFin, bool superior, double db)
        {
            // Both ends sit at the first covered width position; layout supplies the other bars.
            var a = Punto(w0 + rec, lpA, zi);
            var b = Punto(w0 + rec, lpB, zi);
            var d = (b - a).Normalize();
            var previas = new System.Collections.Generic.List<Curve>();
            var posteriores = new System.Collections.Generic.List<Curve>();
            var delgado = false;
            var inicio = a;
            var fin = b;
            // The start leg goes against the horizontal slope direction. Extender can move the
            // start point, and it fills previas from the old end outward.
            if (hwIni > 0)
            {
                var extremo = Extender(a, -horiz, hwIni, previas, true);
                if (extremo is null) AddWarning(delgado ? ThinSlabWarning(run.Id, Resources.Messages.VM()) : string.Format(Resources.Messages.CgX(), run.Id));
                else inicio = extremo;
            }
            if (hwFin > 0)
            {
                // The end leg goes along the horizontal slope direction and can move the end point
                // in the same way.
                var extremo = Extender(b, horiz, hwFin, posteriores, false);
                if (extremo is null) AddWarning(delgado ? ThinSlabWarning(run.Id, Resources.Messages.Vm()) : string.Format(Resources.Messages.Cgx(), run.Id));
                else fin = extremo;
            }
            var curvas = new System.Collections.Generic.List<Curve>();
            // The start leg is reversed in order and in direction, so the whole chain runs from
            // the tip of the start leg to the tip of the end leg.
            previas.Reverse();
            curvas.AddRange(previas.Select(c => c.CreateReversed()));
            curvas.Add(Line.CreateBound(inicio, fin));
            curvas.AddRange(posteriores);
            return curvas;

            // Si la altura útil del apoyo se alcanza siguiendo la pendiente, la barra se acorta
            // hasta allí; si no, se dobla con un codo vertical hasta esa altura.
            XYZ Extender(XYZ f, XYZ dir, double hw, System.Collections.Generic.List<Curve> tramo, bool atras)
            {
                // Reset here so the caller reads only this call's result.
                delgado = false;
                // Same support search as the curved case, at one leg length beyond the bar end.
                var apoyo = FindSupportRange(apoyos, f + dir * hw, f.Z);
                if (apoyo is null) return null;
                // Same band rule as in the curved case: room for cover and both bottom layers
                // below, cover above.
                var lo = apoyo.Value.Item1 + rec + barraL.BarModelDiameter + barraT.BarModelDiameter + db / 2;
                var hi = apoyo.Value.Item2 - rec - db / 2;
                if (hi - lo < gap && superior)
                {
                    delgado = true;
                    return null;
                }
                // Same target rule as the curved case: middle of a narrow band, otherwise the
                // bar's own height clamped to keep gap from the other layer.
                var opt = hi - lo < gap ? (lo + hi) / 2 : superior ? Math.Min(Math.Max(f.Z, lo + gap), hi) : Math.Min(Math.Max(f.Z, lo), hi - gap);
                // Point on the bar's line, extended if needed, where the height equals the target.
                // Example: d.Z 0.5 and a rise of 0.4 ft give a move of 0.8 ft along the bar.
                var ini = f + d * ((opt - f.Z) / d.Z);
                // The sloped option is used only when the height changes and the point lies within
                // hw + 1 ft beyond either bar end. The horizontal tail and the piece from the end
                // to that point must also both be in concrete.
                if (Math.Abs(opt - f.Z) > 0.003 && (ini - a).DotProduct(d) > -hw - 1 && (b - ini).DotProduct(d) > -hw - 1
                    && IsInsideConcrete(ini, ini + dir * hw, concreto) && IsInsideConcrete(f, ini, concreto))
                {
                    // At least 0.3 ft of bar must remain on the far side of the new end point.
                    // Otherwise the code falls back to a bend.
                    if ((atras ? b - ini : ini - a).DotProduct(d) > 0.3)
                    {
                        tramo.Add(Line.CreateBound(ini, ini + dir * hw));
                        return ini;
                    }
                }
                // The fallback is a vertical bend at the bar end up or down to the target height,
                // and no bend when the height change is negligible.
                var codo = new XYZ(f.X, f.Y, opt);
                if (Math.Abs(opt - f.Z) <= 0.003) codo = f;
                // If either the bend or the tail leaves the concrete, the bar is unanchored on
                // this side.
                if (!IsInsideConcrete(codo, codo + dir * hw, concreto) || !IsInsideConcrete(f, codo, concreto)) return null;
                if (!codo.IsAlmostEqualTo(f)) tramo.Add(Line.CreateBound(f, codo));
                tramo.Add(Line.CreateBound(codo, codo + dir * hw));
                return f;
            }
        }
    }

    /// <summary>
    /// Combines the element id and a side-specific text into the thin-slab warning.
    /// </summary>
    private static string ThinSlabWarning(ElementId id, string texto) => string.Format(Resources.Messages.byd(), id, texto);

    /// <summary>Tramo vertical de concreto, de al menos 0.1 pies, más cercano a la cota dada
    /// sobre la vertical del punto; a igual distancia, el más alto.</summary>
    private static (double, double)? FindSupportRange(System.Collections.Generic.List<Solid> solidos, XYZ punto, double cota)
    {
        // Vertical probe extending 5 ft above and below the given height, at the point's plan
        // position.
        var linea = Line.CreateBound(new XYZ(punto.X, punto.Y, cota - 5), new XYZ(punto.X, punto.Y, cota + 5));
        (double, double)? mejor = null;
        // Only concrete within 3 ft of the height can be chosen.
        var distMejor = 3.0;
        foreach (var s in solidos)
        {
            SolidCurveIntersection corte;
            try { corte = s.IntersectWithCurve(linea, new SolidCurveIntersectionOptions()); }
            catch { continue; }
            for (var k = 0; k < corte.SegmentCount; k++)
            {
                var seg = corte.GetCurveSegment(k);
                var bajo = Math.Min(seg.GetEndPoint(0).Z, seg.GetEndPoint(1).Z);
                var alto = Math.Max(seg.GetEndPoint(0).Z, seg.GetEndPoint(1).Z);
                // Distance is zero when the height falls inside the segment. Otherwise it is the
                // gap to the nearer end.
                var dist = cota < bajo ? bajo - cota : cota > alto ? cota - alto : 0;
                // On a tie in distance, the longer segment (the thicker concrete) wins.
                var empateMayor = mejor.HasValue && Math.Abs(dist - distMejor) < 1e-6 && alto - bajo > mejor.Value.Item2 - mejor.Value.Item1;
                // Segments of 0.1 ft or less are ignored. Example: at height 10, segment 8–9.5
                // (distance 0.5) loses to segment 10.2–11 (distance 0.2).
                if (alto - bajo > 0.1 && (dist < distMejor - 1e-6 || empateMayor))
                {
                    distMejor = dist;
                    mejor = (bajo, alto);
                }
            }
        }
        return mejor;
    }

    /// <summary>Comprueba, muestreando el segmento, que cada punto queda dentro de algún sólido.</summary>
    private static bool IsInsideConcrete(XYZ desde, XYZ hasta, System.Collections.Generic.List<Solid> solidos)
    {
        // The segment is sampled at n + 1 evenly spaced points including both ends, with n at
        // least 2. A 1 ft segment gives n = 7, so 8 points; a zero-length segment tests the same
        // point three times.
        for (int n = Math.Max(2, (int)(desde.DistanceTo(hasta) / 0.15) + 1), m = 0; m <= n; m++)
        {
            var q = desde + (hasta - desde) * ((double)m / n);
            var dentro = false;
            foreach (var s in solidos)
            {
                // A point counts as inside when a 0.02 ft probe along X, Y or Z crosses any solid,
                // so points within about 0.01 ft of a face still pass. Probe failures are ignored.
                foreach (var eje in new[] { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ })
                {
                    try
                    {
                        if (s.IntersectWithCurve(Line.CreateBound(q - eje * 0.01, q + eje * 0.01), new SolidCurveIntersectionOptions()).SegmentCount > 0)
                        {
                            dentro = true;
                            break;
                        }
                    }
                    catch { }
                }
                if (dentro) break;
            }
            // One sample outside every solid rejects the whole segment.
            if (!dentro) return false;
        }
        return true;
    }

    /// <summary>Arma un descanso con una malla inferior orientada según su lado más largo.</summary>
    private static bool ArmLanding(Autodesk.Revit.DB.Document doc, Stairs stair, StairsLanding landing, RebarBarType barraL, double sepL, RebarBarType barraT, double sepT, double rec, System.Collections.Generic.List<RebarBarSet> juegos)
    {
        // Landings without a box or a readable footprint are skipped without a warning.
        var caja = landing.get_BoundingBox(null);
        CurveLoop contorno = null;
        try { contorno = landing.GetFootprintBoundary(); }
        catch { }
        if (caja is null || contorno is null) return false;
        // The longest straight footprint edge sets the grid axes, and a footprint with no straight
        // edge is skipped.
        var lado = contorno.OfType<Line>().OrderByDescending(l => l.Length).FirstOrDefault();
        if (lado is null) return false;
        var u = lado.Direction;
        // The axis is flattened to plan, and v is its horizontal perpendicular.
        u = new XYZ(u.X, u.Y, 0).Normalize();
        var v = new XYZ(-u.Y, u.X, 0);
        // Extents are plain dot products of the footprint endpoints, so they are absolute plan
        // coordinates along u and v.
        var puntos = contorno.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
        var u0 = puntos.Min(q => q.DotProduct(u));
        var u1 = puntos.Max(q => q.DotProduct(u));
        var v0 = puntos.Min(q => q.DotProduct(v));
        var v1 = puntos.Max(q => q.DotProduct(v));
        // The underside is the largest planar face pointing almost straight down. Without it the
        // bounding box bottom is used and no edge trimming happens.
        var caraFondo = GetSolids(landing).SelectMany(s => s.Faces.OfType<PlanarFace>()).Where(f => f.FaceNormal.Z < -0.99).OrderByDescending(f => f.Area).FirstOrDefault();
        var fondo = caraFondo?.Origin.Z ?? caja.Min.Z;
        if (caraFondo is not null)
        {
            var solidos = GetSolids(landing).ToList();
            // Each pass moves every unsupported edge inward by this fixed step. It stops after 40
            // passes, when nothing changes, or when a side drops to four covers or less.
            const double paso = 0.16404199475065617;
            // se recortan los bordes que no tienen losa debajo
            for (var k = 0; k < 40 && u1 - u0 > 4 * rec && v1 - v0 > 4 * rec; k++)
            {
                var cambio = false;
                if (!BordeApoyado(u0 + rec, v0, v1, true)) { u0 += paso; cambio = true; }
                if (!BordeApoyado(u1 - rec, v0, v1, true)) { u1 -= paso; cambio = true; }
                if (!BordeApoyado(v0 + rec, u0, u1, false)) { v0 += paso; cambio = true; }
                if (!BordeApoyado(v1 - rec, u0, u1, false)) { v1 -= paso; cambio = true; }
                if (!cambio) break;
            }
            // A grid area that is too small after trimming leaves the landing unarmed.
            if (u1 - u0 < 4 * rec || v1 - v0 < 4 * rec) return false;

            // Probes from 1 ft below to 3 ft above the underside at a plan point. It is true when
            // some solid segment starts within 0.03 ft above the underside or below it.
            bool HaySolidoDebajo(XYZ q)
            {
                // Only q's X and Y are used; its Z is zero because u and v are horizontal.
                var l = Line.CreateBound(new XYZ(q.X, q.Y, fondo - 1), new XYZ(q.X, q.Y, fondo + 3));
                foreach (var s in solidos)
                {
                    try
                    {
                        var iseg = s.IntersectWithCurve(l, new SolidCurveIntersectionOptions());
                        for (var i = 0; i < iseg.SegmentCount; i++)
                            if (Math.Min(iseg.GetCurveSegment(i).GetEndPoint(0).Z, iseg.GetCurveSegment(i).GetEndPoint(1).Z) < fondo + 0.03) return true;
                    }
                    catch { }
                }
                return false;
            }

            // An edge at the fixed coordinate counts as supported only if all 9 points spread
            // between the covered ends have slab below.
            bool BordeApoyado(double fijo, double desde, double hasta, bool enU)
            {
                for (var i = 0; i <= 8; i++)
                {
                    var t = desde + rec + (hasta - desde - 2 * rec) * i / 8;
                    if (!HaySolidoDebajo(enU ? u * fijo + v * t : u * t + v * fijo)) return false;
                }
                return true;
            }
        }
        // Heights here are absolute, measured from the underside, unlike the depths used for runs.
        var zInf = fondo + rec + barraL.BarModelDiameter / 2;
        // The transverse layer sits on the lower layer, half of each diameter apart.
        var zRep = zInf + (barraL.BarModelDiameter + barraT.BarModelDiameter) / 2;
        // When the v extent is the shorter one, lower bars span the short side and are repeated
        // along the long side; the transverse layer takes the other direction. Example: 2 ft by 5
        // ft gives lower bars about 2 ft minus covers long, spread over the 5 ft side.
        var corta = v1 - v0 < u1 - u0;
        var dirRep = corta ? v : u;
        var dirInf = corta ? u : v;
        var a0 = corta ? u0 : v0;
        var a1 = corta ? u1 : v1;
        var b0 = corta ? v0 : u0;
        var b1 = corta ? v1 : u1;
        var donde = string.Format(Resources.Messages.byE(), landing.Id);
        // The lower set is one bar across the short side at the first covered position, copied
        // along the long side.
        juegos.Add(new RebarBarSet(stair, barraL, dirInf, new System.Collections.Generic.List<Curve> { Line.CreateBound(PuntoOrientado(b0 + rec, a0 + rec, zInf), PuntoOrientado(b1 - rec, a0 + rec, zInf)) }, sepL, a1 - a0 - 2 * rec, StairBarRole.Inferior, donde));
        // The transverse set is one bar along the long side, copied across the short side.
        juegos.Add(new RebarBarSet(stair, barraT, dirRep, new System.Collections.Generic.List<Curve> { Line.CreateBound(PuntoOrientado(b0 + rec, a0 + rec, zRep), PuntoOrientado(b0 + rec, a1 - rec, zRep)) }, sepT, b1 - b0 - 2 * rec, StairBarRole.Reparticion, donde));
        return true;

        // Builds an absolute model point from plan coordinates along u and v plus a height.
        XYZ Punto(double pu, double pv, double vert) => u * pu + v * pv + new XYZ(0, 0, vert);
        // Swaps the arguments so that "along the bar" and "across the layout" map to the right
        // axes for either orientation.
        XYZ PuntoOrientado(double ladoBarra, double avanza, double vert) => corta ? Punto(avanza, ladoBarra, vert) : Punto(ladoBarra, avanza, vert);
    }
}
