/*
 * Imports parsed ETABS model data into a Revit document through a shared ImportContext, which
 * caches levels, types and already placed points, and reports counts and warnings in a Resultado.
 * Floors are built from slab outlines. A floor is sloped when its 3D vertices define a
 * non-vertical plane, and each floor's comments receive the key from MakeKey. Openings are matched
 * to the source slab that contains their vertex average, then resolved to an existing floor
 * through that same key, so floors must be created and indexed before openings are cut.
 * FailureCollector discards warnings and detaches joined elements during commit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using static MelteLor.Etabs.LectorE2k;
using MelteLor.UI;

namespace MelteLor.Etabs;

// Importador de modelo ETABS a Revit.
public static partial class ImportadorEtabs
{
    /// <summary>
    /// Every element category is imported unless its flag is turned off.
    /// </summary>
    public sealed class Opciones
    {
        public bool Ejes = true, Columnas = true, Vigas = true, Placas = true, Losas = true, VistasPlanta = true;
        public bool PlacasComoPilar = true, Diagonales = true, Muros = true;
    }

    public sealed class Resultado
    {
        public int NivelesNuevos, NivelesUsados, Ejes, Columnas, Vigas, Diagonales, Placas, Muros, Losas, Aberturas, Repetidos, Separados, Uniones;
        public List<string> Avisos = new();

        /// <summary>
        /// Diagonal, wall and opening segments are appended only when their count is above zero;
        /// the other segments always appear.
        /// </summary>
        public string Resumen() => string.Format(Loc.T("ETABS_RES_1"), Columnas, Vigas)
            + (Diagonales > 0 ? string.Format(Loc.T("ETABS_RES_DIAG"), Diagonales) : "")
            + (Muros > 0 ? string.Format(Loc.T("ETABS_RES_MUROS"), Muros) : "")
            + string.Format(Loc.T("ETABS_RES_3"), Placas, Losas)
            + (Aberturas > 0 ? string.Format(Loc.T("ETABS_RES_4"), Aberturas) : "")
            + string.Format(Loc.T("ETABS_RES_5"), Ejes, NivelesNuevos, NivelesUsados);
    }

    private sealed record ColumnFamilyInfo(Family Familia, string ParamA, string ParamB);

    private sealed class PlacedForm
    {
        public required string Id;
        public required string Piso;
        public required string PisoBase;
        public required string Forma;
        public required double X;
        public required double Y;
        public required double ZBase;
        public required double ZTope;
    }

    /// <summary>
    /// Mutable state shared across one import run: lookup caches by ETABS name, placed points per
    /// key, and the offset Cero.
    /// </summary>
    private sealed class ImportContext
    {
        public ColumnFamilyInfo? ColRect;
        public ColumnFamilyInfo? ColCirc;
        public ColumnFamilyInfo? Viga;
        public Dictionary<string, List<string>>? Biblioteca;
        public double Cero;

        /// <summary>
        /// Builds the text stored in a floor's comments, which is also the key CreateOpening looks
        /// up in its floor dictionary, so both sides must build it the same way.
        /// </summary>
        public string MakeKey(string id, string piso) => Prefijo + id + Loc.T("ETABS_SEP_CLAVE") + piso;

        /// <summary>
        /// Converts meters to feet and then adds Cero, which is therefore in feet; 3 m with Cero 0
        /// gives about 9.843 ft.
        /// </summary>
        public double ToFeetWithOffset(double metros) => metros * FeetPerMeter + Cero;

        /// <summary>
        /// Creates the point list for a key on first use, so points under the same key accumulate.
        /// </summary>
        public void AddPlacement(string clave, XYZ punto)
        {
            if (!Ubicados.TryGetValue(clave, out var lista)) Ubicados[clave] = lista = new List<XYZ>();
            lista.Add(punto);
        }

        /// <summary>
        /// Compares the squared horizontal distance with the threshold, ignoring Z and avoiding a
        /// square root; an unknown key returns false.
        /// </summary>
        public bool HasNearbyPoint(string clave, XYZ punto) =>
            Ubicados.TryGetValue(clave, out var lista)
            && lista.Any(q => (q.X - punto.X) * (q.X - punto.X) + (q.Y - punto.Y) * (q.Y - punto.Y) <= 0.9687519375038747);

        public Dictionary<string, Level> Niveles = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, FamilySymbol> TiposCol = new();
        public Dictionary<string, FamilySymbol> TiposViga = new();
        public Dictionary<string, WallType> TiposPlaca = new();
        public Dictionary<string, WallType> TiposMuro = new();
        public Dictionary<string, FloorType> TiposLosa = new();
        public Dictionary<long, bool> Cruzadas = new();
        public List<Columna> PlacasPilar = new();
        public List<PlacedForm> PlacasForma = new();
        public Dictionary<string, string> RutasForma = new(StringComparer.Ordinal);
        public Dictionary<string, string> NombresForma = new(StringComparer.Ordinal);
        public Dictionary<string, FamilySymbol> TiposForma = new(StringComparer.Ordinal);
        public HashSet<string> Hechos = new(StringComparer.Ordinal);
        public string Prefijo = Loc.T("ETABS_PREFIJO");
        public Dictionary<string, List<XYZ>> Ubicados = new(StringComparer.Ordinal);
    }

    private sealed class FailureCollector : IFailuresPreprocessor
    {
        public int Separados;
        public readonly List<string> Errores = new();

        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            bool resuelto = false;
            foreach (FailureMessageAccessor f in fa.GetFailureMessages())
            {
                if (f.GetSeverity() == FailureSeverity.Warning)
                {
                    fa.DeleteWarning(f);
                }
                else if (f.HasResolutionOfType(FailureResolutionType.DetachElements))
                {
                    f.SetCurrentResolutionType(FailureResolutionType.DetachElements);
                    fa.ResolveFailure(f);
                    Separados++;
                    resuelto = true;
                }
                else
                {
                    Errores.Add(f.GetDescriptionText());
                }
            }
            // After any detach resolution, ProceedWithCommit lets the commit go on with the
            // resolved failures; otherwise Continue hands the remaining failures to the usual
            // processing.
            return resuelto ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// Returns false without creating anything when the slab's story has no Level or its section
    /// has no floor type.
    /// </summary>
    private static bool CreateFloor(Document doc, Losa losa, ImportContext ctx)
    {
        if (!ctx.Niveles.TryGetValue(losa.Piso, out var L) || !ctx.TiposLosa.TryGetValue(losa.Prop.Nombre, out var tl)) return false;
        if (losa.Puntos3D is { Count: >= 3 } pts)
        {
            // Newell's method: summing over the edges gives a vector normal to the slab's plane.
            // Its length and sign depend on area and winding, but the ratios between its
            // components do not.
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            // A near-zero Z component means a vertical plane, so such slabs, like slabs with fewer
            // than three 3D points, fall through to the flat case.
            if (Math.Abs(nz) > 1e-9)
            {
                // From the plane nx*x + ny*y + nz*z = c, the rise per unit run is -nx/nz along X
                // and -ny/nz along Y. For points (0,0,0),(1,0,0),(1,1,1),(0,1,1), Newell gives
                // (0,-2,2), so the slopes are 0 and 1, lenXY is 1 and the arrow points along +Y.
                double slopeX = -nx / nz;
                double slopeY = -ny / nz;
                double lenXY = Math.Sqrt(slopeX * slopeX + slopeY * slopeY);

                // The arrow starts at the vertex with the lowest Z, drawn at the level elevation,
                // and points along the gradient, which is uphill.
                var top = pts.OrderBy(p => p.Z).First();
                XYZ origin = new XYZ(top.X * FeetPerMeter, top.Y * FeetPerMeter, L.ProjectElevation);
                XYZ direction = new XYZ(slopeX / lenXY, slopeY / lenXY, 0);
                var slopeLine = Autodesk.Revit.DB.Line.CreateBound(origin, origin + direction);

                var floor = Floor.Create(doc, new List<CurveLoop> { ToCurveLoop(losa.Contorno, L.ProjectElevation) }, tl.Id, L.Id, true, slopeLine, lenXY);
                // The height offset places that lowest vertex at its own Z, shifted by Cero.
                floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(ctx.ToFeetWithOffset(top.Z) - L.ProjectElevation);
                floor.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(ctx.MakeKey(losa.Id, losa.Piso));
                return true;
            }
        }

        // A flat floor uses the slab's single Z for its offset instead.
        var flat = Floor.Create(doc, new List<CurveLoop> { ToCurveLoop(losa.Contorno, L.ProjectElevation) }, tl.Id, L.Id, true, null, 0);
        flat.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(ctx.ToFeetWithOffset(losa.Z) - L.ProjectElevation);
        flat.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(ctx.MakeKey(losa.Id, losa.Piso));
        return true;
    }

    /// <summary>
    /// Returns true only when an opening is cut. A missing host floor adds a warning, and a
    /// near-duplicate increments Repetidos; both return false.
    /// </summary>
    private static bool CreateOpening(Document doc, Abertura abertura, Modelo modelo, Dictionary<string, Floor> losas, ImportContext ctx, Resultado res)
    {
        // The vertex average is used as the center to pick the slab on the same story whose
        // outline contains it.
        double cx = abertura.Contorno.Average(p => p.X), cy = abertura.Contorno.Average(p => p.Y);
        var losaE2k = modelo.Losas.FirstOrDefault(l => l.Piso == abertura.Piso && IsPointInPolygon(l.Contorno, cx, cy)); Floor? losa = null;
        // Lookup order is exact key, then the NormalizeLabel form, then any floor whose key ends
        // with the ExtractLabelName suffix and whose bounding box, widened by 1 ft, contains the
        // center in feet.
        if (losaE2k != null) { string id = ctx.MakeKey(losaE2k.Id, losaE2k.Piso); if (!losas.TryGetValue(id, out losa)) losas.TryGetValue(NormalizeLabel(id), out losa); if (losa == null) { string sufijo = ExtractLabelName(id); double px = cx * FeetPerMeter; double py = cy * FeetPerMeter; losa = losas.Where(k => k.Key.EndsWith(sufijo) || k.Key.EndsWith(ExtractLabelName(sufijo))).Select(k => k.Value).FirstOrDefault(f => f.get_BoundingBox(null) is { } bb && px >= bb.Min.X - 1 && px <= bb.Max.X + 1 && py >= bb.Min.Y - 1 && py <= bb.Max.Y + 1); } }
        if (losa == null) { res.Avisos.Add(Loc.T("ETABS_AVISO_ABERT")+abertura.Id+Loc.T("ETABS_AVISO_PISO")+abertura.Piso+Loc.T("ETABS_AVISO_SIN")); return false; }
        double cxPies = cx * FeetPerMeter, cyPies = cy * FeetPerMeter;
        // An opening already hosted by this floor whose bounding-box center lies within 0.1 ft in
        // both X and Y counts as the same opening, so a repeated import skips it.
        if (new FilteredElementCollector(doc).OfClass(typeof(Opening)).Cast<Opening>()
            .Where(o => o.Host != null && o.Host.Id == losa.Id)
            .Select(o => o.get_BoundingBox(null))
            .Where(bb => bb != null)
            .Any(bb => Math.Abs((bb.Min.X + bb.Max.X) / 2 - cxPies) < 0.1 && Math.Abs((bb.Min.Y + bb.Max.Y) / 2 - cyPies) < 0.1))
        {
            res.Repetidos++;
            return false;
        }
        // The profile is built at Z 0, and the true flag makes the cut perpendicular to the floor
        // face.
        var c = new CurveArray(); foreach (Curve s in ToCurveLoop(abertura.Contorno, 0)) c.Append(s);
        doc.Create.NewOpening(losa, c, true); return true;
    }

    /// <summary>
    /// Converts meter coordinates to feet at elevation z and closes the loop by joining the last
    /// point to the first. Edges of 0.003 ft or less are dropped, so repeated points create no
    /// degenerate lines.
    /// </summary>
    private static CurveLoop ToCurveLoop(List<(double X, double Y)> pts, double z)
    { var cl = new CurveLoop(); var x = pts.Select(p => new XYZ(p.X * FeetPerMeter, p.Y * FeetPerMeter, z)).ToList(); for (int i = 0; i < x.Count; i++) { var a = x[i]; var b = x[(i + 1) % x.Count]; if (a.DistanceTo(b) > 0.003) cl.Append(Autodesk.Revit.DB.Line.CreateBound(a, b)); } return cl; }

    /// <summary>
    /// Even-odd ray casting: each edge that straddles the horizontal line through py and crosses it
    /// right of px toggles the result. The straddle test guarantees the two Y values differ, so the
    /// division is never by zero.
    /// </summary>
    private static bool IsPointInPolygon(List<(double X, double Y)> poli, double px, double py)
    { bool d = false; for (var j = 0; j < poli.Count; j++) { int p = j == 0 ? poli.Count - 1 : j - 1; if (poli[j].Y > py != poli[p].Y > py && px < (poli[p].X - poli[j].X) * (py - poli[j].Y) / (poli[p].Y - poli[j].Y) + poli[j].X) d = !d; } return d; }

    /// <summary>
    /// Accepts only elements whose comments carry an ETABS label. Family instances are then
    /// rejected only when their structural material is steel, and other elements always pass.
    /// </summary>
    internal static bool IsStructuralCandidate(Element elemento)
    {
        if (!IsEtabsLabel(elemento.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString())) return false;
        return !(elemento is FamilyInstance fi) || fi.StructuralMaterialType != StructuralMaterialType.Steel;
    }

    /// <summary>
    /// Mixed numbers are tried first, so "1 1/2" gives 1.5, then plain fractions, so "3/4" gives
    /// 0.75; otherwise the whole text is parsed with the invariant culture. A zero denominator
    /// yields infinity, not an exception.
    /// </summary>
    internal static double ParseFraction(string texto)
    {
        var m = Regex.Match(texto, @"(\d+)\s+(\d+)/(\d+)");
        if (m.Success) return double.Parse(m.Groups[1].Value) + double.Parse(m.Groups[2].Value) / double.Parse(m.Groups[3].Value);
        var d = Regex.Match(texto, @"(\d+)/(\d+)");
        if (d.Success) return double.Parse(d.Groups[1].Value) / double.Parse(d.Groups[2].Value);
        return double.Parse(texto, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Drops the prefix by length, then parses each X-separated part; "R30X60" with prefix "R"
    /// gives {30, 60}, and an empty part throws FormatException.
    /// </summary>
    internal static double[] SplitDimensions(string texto, string prefijo) => texto.Substring(prefijo.Length).Split('X','x').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
}
