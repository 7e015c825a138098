/*
 * Type creation runs through CreateLayerTypes. It skips names already in the document, then
 * duplicates the first type that passes a filter inside one transaction. Each copy gets a
 * one-layer structure whose material comes from GetOrCreateMaterial, and every requested name is
 * then looked up again to build the result. The geometry part collects solids with volume and
 * turns upward top faces into outer loops grouped with their holes, using tessellated points, the
 * shoelace area and a ray-casting test. It also probes box solids with a short vertical line
 * beside a curve's midpoint, while smaller helpers project points, read segment tangents and
 * compare optional values within Holgura.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.DB;

namespace Geometry;

/// <summary>
/// Clase estática para utilidades/métodos varios usados frecuentemente.
/// </summary>
internal static partial class GeometryHelpers
{
    #region De uso frecuente
    #region Para crear muros o pisos compuestos de una sola capa sencilla

    /// <summary>
    /// Crea en el documento dado tipos en base a los proporcionados.  
    /// Los tipos usan como base el primer WallType/FloorType/Ceiling que encuentra en el documento.  
    /// </summary>
    /// <param name="doc">Documento donde crear los tipos.</param>
    /// <remarks>
    /// Si el tipo ya existe, no lo crea de nuevo y devuelve el nombre del tipo existente (no actualiza la composición).  
    /// </remarks>
    public static string?[] CreateWallLayerTypes(Document doc, params (string, string, double, Color)[] tipos) =>
        CreateLayerTypes<WallType>(doc, x => x.Kind == WallKind.Basic, tipos);

    /// <inheritdoc cref="CreateWallLayerTypes(Document, ValueTuple{string, string, double, Color}[])"/>
    public static string?[] CreateFloorLayerTypes(Document doc, params (string, string, double, Color)[] tipos) =>
        CreateLayerTypes<FloorType>(doc, x => !x.IsFoundationSlab, tipos, true); // El exacto necesario para crear pisos

    /// <inheritdoc cref="CreateWallLayerTypes(Document, ValueTuple{string, string, double, Color}[])"/>
    public static string?[] CreateCeilingLayerTypes(Document doc, params (string, string, double, Color)[] tipos) =>
        CreateLayerTypes<CeilingType>(doc, x => x.GetCompoundStructure() != null, tipos);
    #endregion
    #endregion

    #region De prueba

    /// <summary>
    /// Verificado que el nombre no contenga el caracter '+', ya que está prohibido y no se debe continuar con validaciones en ese caso.
    /// Luego verifica cada una de las palabras que se dan en el otro parámetro contra el nombre.
    /// </summary>
    public static bool MatchesNameSpec(string nombre, string palabras)
    {
        // True only when nombre has no '+' and every piece that Split returns for palabras occurs
        // somewhere in nombre; the '+' check runs first, so the word checks are skipped when it fails.
        return !nombre.Contains('+') && palabras.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(p => nombre.Contains(p));
    }
    #endregion

    #region Propietarias

    #region Para crear tipos de piso y muro

    /// <summary>
    /// Crea tipos en el documento con una sola capa, tomando como base el primer tipo que cumpla el filtro dado.  
    /// </summary>
    /// <typeparam name="T">Debe ser WallType, FloorType o CeilingType de ejemplo.</typeparam>
    /// <param name="exacto">Exacto: solo devuelve el nombre si el tipo existente tiene además el mismo espesor.</param>
    /// <returns>Nombres de los tipos pedidos que existen en el documento, o null donde no hay.</returns>
    private static string?[] CreateLayerTypes<T>(Document doc, Func<T, bool> filtro, (string nom, string mat, double largo, Color color)[] tipos, bool exacto = false) where T : HostObjAttributes
    {
        // With exacto set, a name matches only if the type's structure width equals largo / 100 /
        // Ft within Tol. Since the area check below multiplies by Ft to
        // get square meters, largo is read in centimeters: a largo of 20 becomes 0.2 /
        // Ft feet.
        string? BuscarNombre(string nom, double largo, bool exacto) =>
            (from r in new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>()
             where r.Name == nom && (!exacto || r.GetCompoundStructure()?.GetWidth() is double ancho && Math.Abs(ancho - largo / 100 / Ft) < Tol)
             select r.Name).FirstOrDefault();

        // Only names missing from the document are created; an existing type keeps its current
        // structure even if its thickness differs.
        List<(string nom, string mat, double largo, Color color)> tiposVerdad =
            (from t in tipos
             where BuscarNombre(t.nom, t.largo, false) == null
             select t).ToList();
        // When no type passes the filter, nothing is created, but the lookup at the end still
        // runs.
        T? baseTipo = (from r in new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>()
                       where filtro(r)
                       select r).FirstOrDefault();

        if (tiposVerdad.Count > 0 && baseTipo != null)
        {
            using Transaction transaction = new(doc, "Revit RentedorUtil interno");
            transaction.Start();
            try
            {
                // Every copy shares the base type's settings apart from the structure set below.
                foreach ((string nom, string mat, double largo, Color red) in tiposVerdad) // Crear los tipos nuevos en documento con base este
                {
                    T duplicado = (T)baseTipo.Duplicate(nom);
                    // Finish1 is the layer function of the single layer, and the material is found
                    // or created under the type's own name.
                    CompoundStructure compoundStructure = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Finish1, largo / 100 / Ft, GetOrCreateMaterial(doc, nom, red));
                    // The end cap is copied from the base structure so the new single-layer
                    // structure keeps that setting.
                    compoundStructure.EndCap = baseTipo.GetCompoundStructure().EndCap;
                    duplicado.SetCompoundStructure(compoundStructure);
                }
                transaction.Commit();
            }
            catch (Exception)
            {
                // Any exception undoes the whole transaction, so none of this batch's types are
                // kept and their lookups below return null.
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.RollBack();
            }
        }
        // The result has one entry per requested tuple, in the same order, with null where no
        // match exists; for floors exacto is true, so a same-named type with a different width also
        // gives null.
        return (from t in tipos select BuscarNombre(t.nom, t.largo, exacto)).ToArray();
    }

    /// <summary>
    /// Busca el material especificado en el documento dado.  
    /// Si no lo encuentra crea uno nuevo con ese color, devolviendo su id.  
    /// </summary>
    private static ElementId GetOrCreateMaterial(Document doc, string nombre, Color color)
    {
        // Materials are matched by exact name; if several share it, the first one collected is
        // used.
        Material? material = (from r in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                              where r.Name == nombre
                              select r).FirstOrDefault();
        if (material == null)
        {
            // A new material only gets the given color; an existing one keeps its color.
            material = (Material)doc.GetElement(Material.Create(doc, nombre));
            material.Color = color;
        }
        return material.Id;
    }
    #endregion

    #region Varios

    /// <summary>
    /// Primer elemento cuyo sólido corta una pequeña recta vertical situada junto al punto medio de la curva, a la elevación dada.
    /// </summary>
    private static BoxElement? FindFirstCrossingType(Curve curva, List<BoxElement> elementos, double elevacion)
    {
        // Normalized parameter 0.5 gives the curve's midpoint as Origin and its tangent as BasisX.
        Transform derivadas = curva.ComputeDerivatives(0.5, true);
        XYZ u = derivadas.BasisX.Normalize();
        // (u.Y, -u.X, 0) is the tangent turned 90 degrees clockwise in plan, so the probe sits
        // Tol to the right of the curve: a tangent of (1,0,0) gives an offset of
        // (0,-Tol,0).
        XYZ q = WithZ(derivadas.Origin + new XYZ(u.Y, -u.X, 0) * Tol, elevacion);
        Line vertical = Line.CreateBound(q - XYZ.BasisZ * Tol, q + XYZ.BasisZ * Tol);
        // Boxes are tested in list order, and the first whose solids give any intersection segment
        // with the probe is returned, or null.
        return elementos.FirstOrDefault(b => b.Solidos.Any(s => s.IntersectWithCurve(vertical, new SolidCurveIntersectionOptions()).SegmentCount > 0));
    }

    /// <summary>
    /// Proyecta el punto horizontalmente sobre el círculo dado, conservando su Z.
    /// </summary>
    private static XYZ ProjectOntoCircle(XYZ p, ref BoundingSphere a) => new XYZ(p.X - a.Center.X, p.Y - a.Center.Y, 0).Normalize() is XYZ v ? new(a.Center.X + v.X * a.Radius, a.Center.Y + v.Y * a.Radius, p.Z) : default!;

    /// <summary>
    /// Tangente del tramo en uno de sus extremos; si el tramo tiene punto medio se toma como arco.  
    /// </summary>
    /// <param name="indice">Índice del tramo.</param>
    /// <param name="extremo">0 = inicio, 1 = final.</param>
    private static XYZ GetTangentAt(int indice, int extremo, ref PointBuffer buffer)
    {
        // When this segment has a midpoint, the tangent comes from the arc through both ends and
        // that point, read at normalized parameter 0 or 1.
        if (buffer.medios?[indice] is XYZ medio)
        {
            try
            {
                // Si un arco coincide con su cuerda, la creación del arco lanza excepción
                return Arc.Create(buffer.items[indice][0], buffer.items[indice][1], medio).ComputeDerivatives(extremo, true).BasisX.Normalize();
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        }
        // Straight case: the chord direction from start to end, which is the same for both ends.
        return (buffer.items[indice][1] - buffer.items[indice][0]).Normalize();
    }

    /// <summary>
    /// Verificando que la posición indicada haya sido cortada.
    /// </summary>
    private static bool HasSignificantCorner(int indice, int extremo, XYZ punto, ref PointBuffer buffer)
    {
        // The check runs only when cortes exists and the flag for the chosen end is set.
        if (buffer.cortes != null && (extremo == 0 ? buffer.cortes[indice].Item1 : buffer.cortes[indice].Item2))
            return (punto - buffer.items[indice][extremo]).DotProduct(buffer.items[indice][extremo] - buffer.items[indice][1 - extremo]) > 1E-9;
        return false;
    }

    /// <summary>
    /// Two nulls are equal, one null and one value are not, and two values are equal when they
    /// differ by less than Holgura.
    /// </summary>
    internal static bool AreEqualOptional(double? a, double? b) => a.HasValue ? (b.HasValue && Math.Abs(a.Value - b.Value) < Holgura) : !b.HasValue;

    /// <summary>
    /// Gives the distance along the segment: a point that projects onto its middle gives 0.5 *
    /// largo.
    /// </summary>
    private static double GetNormalizedPosition(XYZ punto, ref CurveSegment tramo) => tramo.linea.ComputeNormalizedParameter(tramo.linea.Project(punto).Parameter) * tramo.largo;

    /// <summary>
    /// Sólidos con volumen de la geometría dada.
    /// </summary>
    public static IEnumerable<Solid> GetSolids(GeometryElement? g)
    {
        if (g == null) yield break;
        foreach (GeometryObject o in g)
        {
            Solid? s;
            // A geometry instance gives every one of its solids with volume, and a direct Solid
            // counts only with volume above 1E-9.
            if (o is GeometryInstance gi) // Para poder acceder a los sólidos internos de sólidos en colecciones (GeometryInstance)
            {
                foreach (Solid r in gi.GetInstanceGeometry().OfType<Solid>().Where(r => r.Volume > 1E-9))
                    yield return r;
            }
            else if ((s = o as Solid) != null && s.Volume > 1E-9)
            {
                yield return s;
            }
        }
    }

    /// <summary>
    /// Contornos de las caras superiores horizontales del sólido llevados a la elevación dada.  
    /// Cada contorno exterior va junto a los interiores que contiene.
    /// </summary>
    public static List<List<CurveLoop>> GetHorizontalFaceLoops(Solid solido, double elevacion)
    {
        List<List<CurveLoop>> resultado = new();
        foreach (Face f in solido.Faces)
        {
            // Only planar faces with a normal Z of at least 0.999 are used, meaning faces pointing
            // straight up.
            if (f is PlanarFace p && !(p.FaceNormal.Z < 0.999)) // Si es la cara de arriba
            {
                // Each curve is moved so its own start lies at elevacion; on a horizontal face
                // all curves move by the same amount.
                List<CurveLoop> cas = (from c in p.GetEdgesAsCurveLoops() select CurveLoop.Create((from v in c select MoveCurveToElevation(v, elevacion)).ToList())).ToList();
                // Counterclockwise loops seen from +Z are taken as outer contours; all other loops
                // are treated as holes.
                List<CurveLoop> contornos = (from c in cas where c.IsCounterclockwise(XYZ.BasisZ) select c).ToList();
                List<CurveLoop> otros = cas.Except(contornos).ToList();

                foreach (CurveLoop c in contornos)
                {
                    List<XYZ> poli = GetLoopPoints(c);
                    // Outer loops smaller than 0.01 square meters are dropped, together with their
                    // holes.
                    if (!(Math.Abs(ComputeSignedArea(poli)) * Ft * Ft < 0.01))
                    {
                        List<CurveLoop> l = [c];
                        // A hole is attached to each outer loop that contains the start of its
                        // first curve.
                        l.AddRange(from o in otros where IsPointInPolygon(o.First().GetEndPoint(0), poli) select o);
                        resultado.Add(l);
                    }
                }
            }
        }
        return resultado;
    }

    /// <summary>
    /// The last tessellated point of each curve is dropped because it repeats the next curve's
    /// start.
    /// </summary>
    private static List<XYZ> GetLoopPoints(CurveLoop lazo) => lazo.SelectMany(y => y.Tessellate().Take(y.Tessellate().Count - 1)).ToList();

    private static double ComputeSignedArea(List<XYZ> poligono)
    {
        double a = 0;
        for (int i = 0; i < poligono.Count; i++)
        {
            XYZ p = poligono[i], q = poligono[(i + 1) % poligono.Count];
            // Shoelace formula in XY: the square (0,0),(1,0),(1,1),(0,1) sums 0+1+1+0 = 2, giving
            // area 1, positive because the order is counterclockwise.
            a += p.X * q.Y - q.X * p.Y;
        }
        return a / 2;
    }

    private static bool IsPointInPolygon(XYZ punto, List<XYZ> poligono)
    {
        bool r = false;
        // Ray casting along +X: each edge crossing the horizontal line through punto to the right of punto
        // toggles r, so an odd count means inside.
        for (int i = 0, j = poligono.Count - 1; i < poligono.Count; j = i++)
            if ((poligono[i].Y > punto.Y) != (poligono[j].Y > punto.Y) && punto.X < (poligono[j].X - poligono[i].X) * (punto.Y - poligono[i].Y) / (poligono[j].Y - poligono[i].Y) + poligono[i].X)
                r = !r;

        return r;
    }

    /// <summary>
    /// Traslada verticalmente la curva para que su inicio quede a la elevación dada.  
    /// </summary>
    private static Curve MoveCurveToElevation(Curve curva, double elevacion) => curva.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, elevacion - curva.GetEndPoint(0).Z)));

    private static XYZ WithZ(XYZ punto, double z) => new XYZ(punto.X, punto.Y, z);
    #endregion
    #endregion

    /// <summary>
    /// Direction and Largo use only Start and End; the offsets and Normal are simply carried along.
    /// </summary>
    public readonly record struct LayerSegment(XYZ Start, XYZ End, double StartOffset, double EndOffset, XYZ Normal)
    {
        public XYZ Direction => (End - Start).Normalize();

        public double Largo => Start.DistanceTo(End);
    }
}
