/*
 * Runs the sun study in one pass: it reads the form, builds the list of hourly sun positions, then
 * opens one transaction. Inside it, for each hour it can draw a shadow view, cast rays from a grid
 * of points and add a row to the results table. It then writes a drafting view with the table and
 * notes and can place everything on a sheet. The shapes found before the transaction feed three
 * things: the ray targets, the footprints that `Sombras` projects, and the sheet layout built by
 * `HojaLaminas` and `Hueco`. After the commit it shows a report built from the per-point sunlit
 * hours gathered during ray casting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using MelteLor.Topografia;

namespace MelteLor.Ubicacion;

/// <summary>
/// «Estudio de sombras»: calcula la posición solar (Sol.cs) en la ubicación del proyecto para una
/// fecha (solsticios, equinoccios o una fecha propia) y una franja horaria. Para cada hora con el
/// sol sobre el horizonte lanza rayos hacia el sol desde una cuadrícula de puntos 5 cm sobre el
/// nivel elegido y cuenta cuántos quedan tapados por los volúmenes; opcionalmente dibuja la sombra
/// de cada volumen en una vista por hora, y reúne vistas y tabla en una lámina.
/// </summary>
[Transaction(TransactionMode.Manual)]
public partial class EstudioSombrasCommand : ComandoSeguro
{
    const string Titulo = "Estudio de sombras";

    /// <summary>
    /// Hands the command data to the public overload, so the study can also be started with only a
    /// `UIApplication`.
    /// </summary>
    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        return Ejecutar(commandData.Application, ref message);
    }

    public Result Ejecutar(UIApplication app, ref string message)
    {
        // Stops before anything is read or drawn when `LicenseGate` does not allow this command.
        if (!global::App.Icons.LicenseGate.IsCommandAllowed(app, GetType(), true))
            return Result.Cancelled;
        var d = ModoPrueba.Documento(app);
        // Family documents have no project site to study, so the command fails with a message for
        // them and for a null document.
        if (d == null || d.IsFamilyDocument)
        {
            message = Resources.Messages.ZU();
            return Result.Failed;
        }
        var sl = d.SiteLocation;
        // Revit stores the site coordinates in radians, and everything below works in degrees.
        double latE = sl.Latitude * 180 / Math.PI, lonE = sl.Longitude * 180 / Math.PI;
        // Coordinates within 0.01 degrees of zero, or within 0.3 degrees of one fixed point, stop
        // the command with a notice before the form is shown.
        if ((Math.Abs(latE) < 0.01 && Math.Abs(lonE) < 0.01) || (Math.Abs(latE - 40.42) < 0.3 && Math.Abs(lonE + 3.7) < 0.3))
        {
            Aviso.Mostrar(Resources.Messages.bSh(), Resources.Messages.bSI());
            return Result.Cancelled;
        }
        var levels = new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy<Level, double>(lv => lv.Elevation).ToList();
        // The default level is the one whose project elevation is closest to zero, whatever its
        // place in the elevation-sorted list.
        Level? defaultLv = levels.OrderBy<Level, double>(lv => Math.Abs(lv.ProjectElevation)).FirstOrDefault();

        // All dates, presets and custom ones alike, are taken in the current year.
        int year = DateTime.Now.Year;
        // The four preset dates are all the 21st of a month. The form appends one more option
        // after them, so an index equal to `fechas.Length` means a custom date.
        var fechas = new (int m, int dia, string lbl)[]
        {
            (6, 21, Resources.Messages.bSi()), (12, 21, Resources.Messages.bSJ()), (3, 21, Resources.Messages.bSj()), (9, 21, Resources.Messages.bSK())
        };
        var f = new Formulario(Resources.Messages.bSh(), string.Format(Resources.Messages.bSk(), latE.ToString(Resources.Messages.bSL(), CultureInfo.InvariantCulture), lonE.ToString(Resources.Messages.bSL(), CultureInfo.InvariantCulture), sl.TimeZone));
        f.BotonAceptar = Resources.Messages.bSl();
        f.Nota(Resources.Messages.bSM());
        f.Opcion(Resources.Messages.Xg(), Resources.Messages.bSm(), fechas.Select(t => t.lbl).Append(Resources.Messages.bSN()).ToList(), 0, true);
        f.Cadena(Resources.Messages.bSn(), Resources.Messages.bSO(), Resources.Messages.bu(), true);
        f.Numero(Resources.Messages.bSo(), Resources.Messages.bSP(), 8, Resources.Messages.GN());
        f.Numero(Resources.Messages.bSp(), Resources.Messages.bSQ(), 17, Resources.Messages.GN());
        f.Numero(Resources.Messages.bSq(), Resources.Messages.bSR(), 1, Resources.Messages.GN());
        f.Lista(Resources.Messages.aHJ(), Resources.Messages.bpV(), levels.Cast<Element>().ToList(), defaultLv == null ? 0 : levels.IndexOf(defaultLv));
        f.Numero(Resources.Messages.aBV(), Resources.Messages.bSr(), 1, Resources.Messages.aol());
        f.Numero(Resources.Messages.aKx(), Resources.Messages.bSS(), 40, Resources.Messages.aol());
        f.SiNo(Resources.Messages.BNA(), Resources.Messages.bSs(), true);
        f.SiNo(Resources.Messages.BZF(), Resources.Messages.bST(), true);
        if (!f.Mostrar(app)) return Result.Cancelled;

        int mes, dia;
        int op = f.LeerOpcion(Resources.Messages.Xg());
        if (op < fechas.Length) { mes = fechas[op].m; dia = fechas[op].dia; }
        else
        {
            // The custom date is read day first, then month, from parts split on slash, dash, dot
            // or space. Empty parts are dropped, so "21 / 6" gives ["21","6"].
            var p = f.LeerCadena(Resources.Messages.bSn()).Split(new[] { '/', '-', '.', ' ' })
                .Where(t => t.Length > 0).ToArray();
            // The day is checked against the month length in the current year, so 29/2 passes only
            // in a leap year.
            if (p.Length < 2 || !int.TryParse(p[0], out dia) || !int.TryParse(p[1], out mes)
                || mes is < 1 or > 12 || dia < 1 || dia > DateTime.DaysInMonth(year, mes))
            {
                Aviso.Mostrar(Resources.Messages.bSh(), Resources.Messages.bSt());
                return Result.Cancelled;
            }
        }
        double h1 = ValueHelpers.Clamp(f.LeerNumero(Resources.Messages.bSo()), 0, 24);
        double h2 = ValueHelpers.Clamp(f.LeerNumero(Resources.Messages.bSp()), 0, 24);
        // Each form value is clamped: hours to 0–24, step to 0.25–12, grid to 0.25–10 and `venDeg`
        // to 10–500. Reversed start and end hours are swapped.
        double step = ValueHelpers.Clamp(f.LeerNumero(Resources.Messages.bSq()), 0.25, 12);
        if (h2 < h1) (h1, h2) = (h2, h1);
        double gridM = ValueHelpers.Clamp(f.LeerNumero(Resources.Messages.aBV()), 0.25, 10);
        double venDeg = ValueHelpers.Clamp(f.LeerNumero(Resources.Messages.aKx()), 10, 500);
        Level level = f.LeerElemento<Level>(Resources.Messages.aHJ()) ?? levels.First();
        bool display = f.LeerSiNo(Resources.Messages.BNA());
        // A sheet is only made when views are drawn, because it is built from those views.
        bool sheet = display && f.LeerSiNo(Resources.Messages.BZF());

        // `LimitesDelModelo` returns an optional (minX, minY, maxX, maxY) extent. When it has no value, no
        // grid points are made and no shading percentages can be computed.
        var up = EntornoVolumetriaCommand.LimitesDelModelo(d, 1640.4199475065616, true);
        // Ray targets are the DirectShapes with a matching `ApplicationId`, minus those that
        // `EsLaminaEntorno` excludes by their application data id.
        var cielo = new FilteredElementCollector(d).OfClass(typeof(DirectShape)).Cast<DirectShape>()
            .Where(e => e.ApplicationId == Resources.Messages.bAO() && !EsLaminaEntorno(e.ApplicationDataId))
            .Select(e => e.Id).ToList();
        // Taken as the inverse of `InternoACompartido`, this transform turns shared-coordinate
        // directions into internal ones, so the sun vector matches model geometry.
        var toInt = MelteLor.Topografia.UbicacionTerreno.InternoACompartido(d).Inverse;

        var pasos = new List<(DateTime dt, double alt, double azi)>();
        // The 1e-6 tolerance keeps the end hour after floating-point drift. From 8 to 17 with step
        // 1 this gives 10 samples.
        for (double h = h1; h <= h2 + 1e-6; h += step)
        {
            // The hour becomes whole minutes after midnight: h=8.25 gives 495 min, so 08:15. h=24
            // rolls over to midnight of the next day.
            var dtLoc = new DateTime(year, mes, dia, 0, 0, 0).AddMinutes(Math.Round(h * 60));
            var (alt, azi) = Sol.Posicion(dtLoc, sl.TimeZone, latE, lonE);
            pasos.Add((dtLoc, alt, azi));
        }

        var pts = new List<XYZ>();
        if (up.HasValue)
        {
            var (minX, minY, maxX, maxY) = up.Value;
            double zcie = level.ProjectElevation + 0.05 * F;
            // Points sit at cell centres, half a cell in from the extent edge. For a 1 m grid the
            // spacing is 3.28 ft and the first point lies 1.64 ft from minX.
            for (double x = minX + gridM * F / 2; x < maxX; x += gridM * F)
                for (double y = minY + gridM * F / 2; y < maxY; y += gridM * F)
                    pts.Add(new XYZ(x, y, zcie));
        }

        var ci = CultureInfo.GetCultureInfo(Resources.Messages.aiR());
        var rows = new List<(string[] t, bool h)> { (new[] { Resources.Messages.bSU(), Resources.Messages.bSu(), Resources.Messages.bSV(), Resources.Messages.bSv(), Resources.Messages.bSW() }, true) };
        var notas = new List<string>();
        var vistas = new List<View>();
        // Holds the sunlit hours for each grid point. A point gains `step` for every sampled hour
        // in which its ray hits nothing.
        var noShaded = new double[pts.Count];
        string fTxt = new DateTime(year, mes, dia).ToString(Resources.Messages.aiq(), ci);
        string? hoja = null;

        using (var tx = new Transaction(d, Resources.Messages.bSw()))
        {
            var fho = tx.GetFailureHandlingOptions();
            // The `SinAvisos` preprocessor is attached to the failure options before `Start`, so
            // it covers everything this transaction creates.
            fho.SetFailuresPreprocessor(new SinAvisos());
            tx.SetFailureHandlingOptions(fho);
            tx.Start();

            View3D? ray3 = null;
            // Footprints and the filled-region type are only gathered when shadow views will be
            // drawn.
            var prismas = display ? Resumenes(d, cielo) : new List<(CurveLoop suelo, double alt)>();
            ElementId? regTipo = display ? TipoRegionSolid(d) : null;

            foreach (var (dtLoc, alt, azi) in pasos)
            {
                string horaTxt = dtLoc.ToString(Resources.Messages.xA(), CultureInfo.InvariantCulture);
                // Sun altitudes of 0.5° or less count as below the horizon. The row gets
                // placeholder cells and no view or rays for that hour.
                if (alt <= 0.5)
                {
                    rows.Add((new[] { horaTxt, Resources.Messages.bSX(), Resources.Messages.zp(), Resources.Messages.zp(), Resources.Messages.zp() }, false));
                    continue;
                }
                double el = alt * Math.PI / 180, az = azi * Math.PI / 180;
                // With azimuth measured clockwise from north, x = sin(az)·cos(el) and y =
                // cos(az)·cos(el). For az=180°, el=45° this is (0, −0.707, 0.707), pointing south
                // and up.
                XYZ sun = toInt.OfVector(new XYZ(Math.Sin(az) * Math.Cos(el), Math.Cos(az) * Math.Cos(el), Math.Sin(el))).Normalize();
                if (display)
                {
                    var vista = Prisma(d, string.Format(Resources.Messages.bSx(), dia, mes, dtLoc),
                        $"{horaTxt}{Resources.Messages.bSY()}{fTxt}", level, up, venDeg);
                    // The view's crop box is passed so the shadow solid can be trimmed to what the
                    // view shows.
                    if (regTipo != null) Sombras(d, vista, regTipo, prismas, sun, level.ProjectElevation, vista.CropBox);
                    vistas.Add(vista);
                }
                double pct = double.NaN;
                if (pts.Count > 0 && cielo.Count > 0)
                {
                    // `ReferenceIntersector` needs a 3D view. One temporary isometric view is made
                    // on first use and reused for every hour.
                    ray3 ??= ConstruirVistaRayos(d);
                    var ri = new ReferenceIntersector(cielo, FindReferenceTarget.Face, ray3) { FindReferencesInRevitLinks = false };
                    int si = 0;
                    for (int i = 0; i < pts.Count; i++)
                    {
                        // A hit means something blocks the line to the sun, so the point is
                        // shaded.
                        if (ri.FindNearest(pts[i], sun) != null) si++;
                        else noShaded[i] += step;
                    }
                    // `pct` is the share of shaded points: 30 hits out of 120 points gives 25.
                    pct = 100.0 * si / pts.Count;
                }
                // 1/tan(el) is the shadow length per unit of height. At el=45° it is 1.0. It stays
                // finite because el is above 0.5° here.
                double tan = Math.Tan(el), tanV = 1 / tan;
                rows.Add((new[] { horaTxt, alt.ToString(Resources.Messages.XZ(), ci) + Resources.Messages.apM(), azi.ToString(Resources.Messages.Hp(), ci) + Resources.Messages.bSy() + Octavo(azi), tanV.ToString(Resources.Messages.JO(), ci) + Resources.Messages.Rx(), double.IsNaN(pct) ? Resources.Messages.zp() : pct.ToString(Resources.Messages.Hp(), ci) + Resources.Messages.aGM() }, false));
                if (!double.IsNaN(pct))
                    notas.Add(string.Format(Resources.Messages.bSZ(), horaTxt, alt, pct));
            }
            // The temporary ray view is deleted in the same transaction, so it never remains in
            // the model.
            if (ray3 != null) d.Delete(ray3.Id);

            var txt = new List<string>
            {
                string.Format(Resources.Messages.bSz(), fTxt, year, latE.ToString(Resources.Messages.bSL(), CultureInfo.InvariantCulture), lonE.ToString(Resources.Messages.bSL(), CultureInfo.InvariantCulture), sl.TimeZone),
                Resources.Messages.bsA(),
                Resources.Messages.bsa(),
                Resources.Messages.bsB(),
            };
            // The summary names the grid when rays were cast. Otherwise it explains whether no
            // volumes were found or no grid could be built.
            if (pts.Count > 0 && cielo.Count > 0)
                txt.Add(string.Format(Resources.Messages.bsb(), pts.Count, gridM.ToString(Resources.Messages.bsC(), ci)));
            else if (cielo.Count == 0) txt.Add(Resources.Messages.bsc());
            else txt.Add(Resources.Messages.bsD());

            var ft = TablaDibujo.Vista(d, Resources.Messages.bsd());
            ft.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.Set(Resources.Messages.bsE());
            // The five widths match the five columns of `rows`. The returned bottom edge is where
            // the notes start.
            double tblBot = TablaDibujo.Tabla(d, ft, Resources.Messages.bse() + fTxt.ToUpper(ci), rows, new[] { 18.0, 32, 30, 46, 56 }, 0, 0, 7);
            TablaDibujo.Notas(d, ft, txt, 0, tblBot);

            if (sheet && vistas.Count > 0) hoja = HojaLaminas(d, vistas, ft);
            tx.Commit();
        }

        if (pts.Count > 0 && cielo.Count > 0)
        {
            // `avg` and `min` are the mean and the smallest sunlit hours over all grid points.
            // `min` describes the least sunny point.
            double avg = noShaded.Average(), min = noShaded.Min();
            notas.Insert(0, string.Format(Resources.Messages.bsF(), h1, h2, avg.ToString(Resources.Messages.XZ(), ci), min.ToString(Resources.Messages.XZ(), ci)));
        }
        if (cielo.Count == 0) notas.Add(Resources.Messages.bsf());
        notas.Add(Resources.Messages.bsG());
        Informe.Mostrar(Resources.Messages.bSh(),
            string.Format(Resources.Messages.bsg(), fTxt, vistas.Count)
            + (hoja == null ? Resources.Messages.ge() : Resources.Messages.bsH() + hoja + Resources.Messages.ge()),
            notas);
        return Result.Succeeded;
    }

    /// <summary>
    /// Matches by ordinal prefix or exact equality against resource strings. Shapes that match are
    /// left out of the ray targets.
    /// </summary>
    static bool EsLaminaEntorno(string appData) =>
        appData.StartsWith(Resources.Messages.bsh(), StringComparison.Ordinal)
        || appData == Resources.Messages.bpw()
        || appData.StartsWith(Resources.Messages.bpx(), StringComparison.Ordinal);

    /// <summary>
    /// Converts metres to Revit's internal feet: 1 m = 3.2808 ft.
    /// </summary>
    const double F = 3.280839895013123;

    /// <summary>Rumbo en grados → octavo cardinal.</summary>
    static string Octavo(double azi)
    {
        string[] o = { Resources.Messages.aBE(), Resources.Messages.bsI(), Resources.Messages.BYX(), Resources.Messages.bsi(), Resources.Messages.aBe(), Resources.Messages.bsJ(), Resources.Messages.aRR(), Resources.Messages.bsj() };
        // The azimuth is rounded to the nearest 45° sector and taken modulo 8. So 350° rounds to 8
        // and wraps to the first label, the same as 0°.
        return o[((int)Math.Round(azi / 45.0)) % 8];
    }

    /// <summary>
    /// Uses the first 3D view family type. Six characters of a new GUID are appended to the name so
    /// repeated runs do not clash.
    /// </summary>
    /// <summary>
    /// Vista en planta (3D mirando hacia abajo) de una hora del estudio: nombre y título dados,
    /// recortada a la extensión del modelo, o a un cuadrado de <paramref name="radioM"/> metros
    /// alrededor del origen si no la hay, desde el nivel hacia arriba.
    /// </summary>
    static View3D Prisma(Document d, string nombre, string titulo, Level nivel,
        (double Mnx, double Mny, double Mxx, double Mxy)? extension, double radioM)
    {
        ViewFamilyType vft = new FilteredElementCollector(d).OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
        var vista = View3D.CreateIsometric(d, vft.Id);
        vista.Name = nombre;
        vista.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.Set(titulo);
        double r = radioM * F;
        var (x0, y0, x1, y1) = extension ?? (-r, -r, r, r);
        vista.SetOrientation(new ViewOrientation3D(new XYZ((x0 + x1) / 2, (y0 + y1) / 2, nivel.ProjectElevation + 2 * r), XYZ.BasisY, -XYZ.BasisZ));
        vista.CropBoxActive = true;
        vista.CropBox = new BoundingBoxXYZ { Min = new XYZ(x0, y0, nivel.ProjectElevation), Max = new XYZ(x1, y1, nivel.ProjectElevation + 2 * r) };
        return vista;
    }

    static View3D ConstruirVistaRayos(Document d)
    {
        ViewFamilyType vft = new FilteredElementCollector(d).OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
        var ray = View3D.CreateIsometric(d, vft.Id);
        ray.Name = Resources.Messages.bsK() + Guid.NewGuid().ToString(Resources.Messages.aBE()).Substring(0, 6);
        return ray;
    }

    /// <summary>
    /// Builds one (footprint, height) pair per massing shape, which `Sombras` then projects.
    /// </summary>
    static List<(CurveLoop suelo, double alt)> Resumenes(Document d, List<ElementId> cielo)
    {
        var res = new List<(CurveLoop suelo, double alt)>();
        foreach (var id in cielo)
        {
            // Skips shapes whose name starts with one resource prefix, and anything that is not a
            // DirectShape.
            if (d.GetElement(id) is not DirectShape ds || ds.Name.StartsWith(Resources.Messages.bRL(), StringComparison.Ordinal)) continue;
            BoundingBoxXYZ? bb = ds.get_BoundingBox(null);
            if (bb == null) continue;
            Solid? best = null;
            // Picks the lowest solid, compared by bounding-box minimum Z plus its transform origin
            // Z. Solids of negligible volume are ignored.
            foreach (GeometryObject g in ds.get_Geometry(new Options()) ?? Enumerable.Empty<GeometryObject>())
                if (g is Solid s && s.Volume > 1e-6
                    && (best == null || s.GetBoundingBox().Min.Z + s.GetBoundingBox().Transform.Origin.Z
                        < best.GetBoundingBox().Min.Z + best.GetBoundingBox().Transform.Origin.Z))
                    best = s;
            if (best == null) continue;
            // The footprint is taken from the first planar face pointing down, with normal Z below
            // −0.99.
            foreach (Face f in best.Faces)
                if (f is PlanarFace pf && pf.FaceNormal.Z < -0.99)
                {
                    // The longest loop is taken as the outer boundary, so inner holes are dropped.
                    var loop = pf.GetEdgesAsCurveLoops().OrderByDescending(l => l.GetExactLength()).FirstOrDefault();
                    if (loop == null) break;
                    // Height comes from the whole element's bounding box, not from the chosen
                    // solid alone.
                    res.Add((loop, bb.Max.Z - bb.Min.Z));
                    break;
                }
        }
        return res;
    }

    /// <summary>
    /// Reuses a filled-region type by name. Otherwise it duplicates the first existing type into a
    /// solid grey fill (RGB 170, 172, 176) with no background, not masking. Returns null when there
    /// are no types or no solid fill pattern, and then no shadows are drawn.
    /// </summary>
    static ElementId? TipoRegionSolid(Document d)
    {
        var lista = new FilteredElementCollector(d).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
        FilledRegionType? t = lista.FirstOrDefault(x => x.Name == Resources.Messages.Bys());
        if (t != null) return t.Id;
        var solid = new FilteredElementCollector(d).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
        if (lista.Count == 0 || solid == null) return null;
        t = (FilledRegionType)lista[0].Duplicate(Resources.Messages.Bys());
        t.ForegroundPatternId = solid.Id;
        t.ForegroundPatternColor = new Autodesk.Revit.DB.Color(170, 172, 176);
        t.BackgroundPatternId = ElementId.InvalidElementId;
        t.IsMasking = false;
        return t.Id;
    }

    static void Sombras(Document d, View view, ElementId tipo, List<(CurveLoop suelo, double alt)> huellas,
        XYZ sun, double z0, BoundingBoxXYZ caja)
    {
        // Cada huella, llevada al plano del nivel, se desplaza en dirección contraria al sol una
        // distancia altura/tan(altura solar); la sombra es la unión de la huella, su copia
        // desplazada y las franjas que barre cada borde, menos la propia huella.
        XYZ horBack = new XYZ(sun.X, sun.Y, 0);
        // A sun with no horizontal part, or at or below the horizon, casts no usable shadow.
        if (horBack.GetLength() < 1e-6 || sun.Z <= 1e-6) return;
        XYZ dirSun = horBack.Normalize();
        // `tScale` is horizontal over vertical, i.e. 1/tan(altitude). A 10 ft volume under a 45°
        // sun is offset 10 ft away from the sun.
        double tScale = horBack.GetLength() / sun.Z;
        var horSolids = new List<Solid>();
        var huecos = new List<Solid>();
        foreach (var (suelo, alt) in huellas)
        {
            // Only the start point of each edge is kept, flattened onto the level, so curved edges
            // become straight chords.
            var pslist = suelo.Select(c => c.GetEndPoint(0)).Select(p => new XYZ(p.X, p.Y, z0)).ToList();
            if (pslist.Count < 3) continue;
            XYZ o = -dirSun * (alt * tScale);
            try
            {
                // Footprint slabs span z0 to z0+0.1. The hole prism spans z0−0.05 to z0+0.15, so
                // it fully encloses the footprint slab when subtracted.
                Solid planta = CreatePrism(pslist, 0.1);
                huecos.Add(CreatePrism(pslist.Select(p => p - XYZ.BasisZ * 0.05).ToList(), 0.2));
                horSolids.Add(planta);
                horSolids.Add(CreatePrism(pslist.Select(p => p + o).ToList(), 0.1));
                for (int i = 0; i < pslist.Count; i++)
                {
                    XYZ a = pslist[i], b = pslist[(i + 1) % pslist.Count];
                    // Edges parallel to the offset would sweep a strip with no area, so they are
                    // skipped.
                    if (Math.Abs((b - a).CrossProduct(o).Z) < 1e-4) continue;
                    var strip = new List<XYZ> { a, b, b + o, a + o };
                    // The sign of the cross product's Z decides whether the strip is reversed, so
                    // every strip has the same winding before extrusion.
                    if ((b - a).CrossProduct(o).Z < 0) strip.Reverse();
                    try { horSolids.Add(CreatePrism(strip, 0.1)); } catch { }
                }
            }
            catch { /* el estudio sigue sin la sombra de esta huella */ }
        }
        if (horSolids.Count == 0) return;
        Solid? solid = null;
        // Pieces are unioned one by one. A piece whose union throws is simply left out of the
        // shadow.
        foreach (var s in horSolids) try
            {
                solid = solid == null ? s : BooleanOperationsUtils.ExecuteBooleanOperation(solid, s, BooleanOperationsType.Union);
            }
            catch { /* un sólido que falle no aborta el resto */ }
        if (solid == null) return;
        // Subtracting the footprints keeps each volume's own base from being drawn as shadow.
        foreach (var hueco in huecos) try
            {
                solid = BooleanOperationsUtils.ExecuteBooleanOperation(solid, hueco, BooleanOperationsType.Difference);
            }
            catch { }
        try // recortar la sombra a la caja de recorte de la vista
        {
            // The crop box corners are taken to model coordinates. The clipping prism runs from
            // z0−1 to z0+1 and contains the 0.1-thick shadow slab.
            XYZ lo = caja.Transform.OfPoint(caja.Min), hi = caja.Transform.OfPoint(caja.Max);
            Solid caja3 = CreatePrism(new[] {
                new XYZ(Math.Min(lo.X,hi.X), Math.Min(lo.Y,hi.Y), z0 - 1),
                new XYZ(Math.Max(lo.X,hi.X), Math.Min(lo.Y,hi.Y), z0 - 1),
                new XYZ(Math.Max(lo.X,hi.X), Math.Max(lo.Y,hi.Y), z0 - 1),
                new XYZ(Math.Min(lo.X,hi.X), Math.Max(lo.Y,hi.Y), z0 - 1) }, 2);
            solid = BooleanOperationsUtils.ExecuteBooleanOperation(solid, caja3, BooleanOperationsType.Intersect);
        }
        catch { }
        // Las caras superiores del resultado, bajadas al nivel, son las regiones de sombra.
        foreach (Face fc in solid.Faces)
        {
            if (fc is not PlanarFace pf) continue;
            // Only upward-facing caps are kept. They sit at z0+0.1 and are moved down by z0 −
            // origin Z onto the level plane.
            if (pf.FaceNormal.Z < 0.99) continue;
            var edge = pf.GetEdgesAsCurveLoops().Select(l => CurveLoop.CreateViaTransform(l, Transform.CreateTranslation(new XYZ(0, 0, z0 - pf.Origin.Z)))).ToList();
            try { FilledRegion.Create(d, tipo, view.Id, edge); } catch { }
        }
    }

    static string HojaLaminas(Document d, List<View> vistas, ViewDrafting ft)
    {
        // Reuses a sheet tagged for this study, or the one `LaminaPropia` returns. A reused sheet
        // has all its viewports removed before the new layout.
        ViewSheet? h = new FilteredElementCollector(d).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().FirstOrDefault(s => LaminaVolumetria.IsMatchingSheet(s, Resources.Messages.ByH(), null, false))
            ?? Tablas.LaminaPropia(d, Resources.Messages.bsk(), Resources.Messages.bSh());
        BoundingBoxXYZ? fbox = null;
        if (h != null)
            foreach (var vpid in new FilteredElementCollector(d, h.Id).OfClass(typeof(Viewport)).ToElementIds().ToList())
                d.Delete(vpid);
        else
        {
            // Title blocks whose name contains a resource substring sort first, because true
            // orders before false when descending. A number conflict on the new sheet is ignored.
            FamilySymbol? rot = new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().Cast<FamilySymbol>().OrderByDescending(s => s.Name.IndexOf(Resources.Messages.aQS(), StringComparison.OrdinalIgnoreCase) >= 0).FirstOrDefault();
            string? num = Tablas.NumeroLibre(d, Resources.Messages.bsk());
            h = ViewSheet.Create(d, rot?.Id ?? ElementId.InvalidElementId);
            if (num != null && h.SheetNumber != num) try { h.SheetNumber = num; } catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        }
        LaminaVolumetria.StoreSheetTag(h, Resources.Messages.ByH());
        h.Name = Resources.Messages.bSh();
        // Regenerating first gives the title block a bounding box on the sheet. That box sets the
        // usable area.
        d.Regenerate();
        fbox = new FilteredElementCollector(d, h.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement()?.get_BoundingBox(h);

        const double pie = F;
        // Margins are 3 cm, with 13 cm on the right. Without a title block the area falls back to
        // 0.84 × 0.59 m.
        double x0 = (fbox?.Min.X ?? 0) + 0.03 * pie, x1 = (fbox?.Max.X ?? 0.84 * pie) - 0.13 * pie;
        double y0 = (fbox?.Min.Y ?? 0) + 0.03 * pie, y1 = (fbox?.Max.Y ?? 0.59 * pie) - 0.03 * pie;
        // One extra cell is kept for the table view. For 10 views, n=11 gives 4 columns and 3
        // rows.
        int n = vistas.Count + 1;
        int cols = n <= 4 ? 2 : (n <= 9 ? 3 : 4);
        int filas = (int)Math.Ceiling(n / (double)cols);
        double ancho = (x1 - x0) / cols, alto = (y1 - y0) / filas;
        int[] escalas = { 200, 250, 300, 400, 500, 750, 1000, 1250, 1500, 2000, 2500 };
        for (int k2 = 0; k2 < vistas.Count; k2++)
        {
            View v = vistas[k2];
            if (!Viewport.CanAddViewToSheet(d, h.Id, v.Id)) continue;
            var vp = Viewport.Create(d, h.Id, v.Id, XYZ.Zero);
            // Scales are tried from 1:200 upward. The first that fits 94% of the cell width and
            // 84% of its height wins; if none fits, 1:2500 stays.
            foreach (int esc in escalas)
            {
                v.Scale = esc;
                d.Regenerate();
                Outline o = vp.GetBoxOutline();
                if (o.MaximumPoint.X - o.MinimumPoint.X <= ancho * 0.94 && o.MaximumPoint.Y - o.MinimumPoint.Y <= alto * 0.84) break;
            }
            d.Delete(vp.Id);
            // The viewport is placed again at the final scale and regenerated before centring. It
            // sits 1 cm above the cell centre.
            var vp2 = Viewport.Create(d, h.Id, v.Id, XYZ.Zero);
            d.Regenerate();
            vp2.SetBoxCenter(Hueco(k2, x0, y1, ancho, alto, cols) + new XYZ(0, 0.01 * pie, 0));
        }
        if (Viewport.CanAddViewToSheet(d, h.Id, ft.Id))
        {
            var vp3 = Viewport.Create(d, h.Id, ft.Id, XYZ.Zero);
            d.Regenerate();
            Outline o = vp3.GetBoxOutline();
            double dy = o.MaximumPoint.Y - o.MinimumPoint.Y;
            XYZ c = Hueco(vistas.Count, x0, y1, ancho, alto, cols);
            // The table is aligned to the top of its cell, 1 cm below the edge, instead of being
            // centred by its own height.
            vp3.SetBoxCenter(new XYZ(c.X, c.Y + alto / 2 - dy / 2 - 0.01 * pie, 0));
        }
        return h.SheetNumber;
    }

    /// <summary>Centro del hueco <paramref name="i"/> de la cuadrícula, con la fila 0 arriba: es el
    /// orden en que se colocan las vistas y la tabla.</summary>
    static XYZ Hueco(int i, double x0, double y1, double ancho, double alto, int cols)
        => new XYZ(x0 + ancho * (i % cols + 0.5), y1 - alto * (i / cols + 0.5), 0);

    /// <summary>
    /// Closes the outline by joining the last point to the first and extrudes it upward by `alto`.
    /// Coincident consecutive points make the line creation throw, which the callers catch.
    /// </summary>
    internal static Solid CreatePrism(IList<XYZ> pts, double alto)
    {
        var loop = new CurveLoop();
        for (int i = 0; i < pts.Count; i++)
            loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
        return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, alto);
    }
}
