/*
 * Registers seven shared parameters and binds them to the quantity-takeoff categories, then writes
 * level, location, direction and plan dimensions onto model elements and level, location and host
 * data onto rebar. Asegurar must run before Llenar, because the setters look parameters up by GUID
 * and silently skip any element that does not yet carry them. Llenar makes two passes: the first
 * measures each non-rebar element and records its level and location by id, and the second copies
 * those values onto the rebar hosted by it. Both public methods modify the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor.Metrados;

/// <summary>
/// Escritor de parámetros compartidos para el metrado.
///
/// Recorre los elementos de las categorías de metrado y rellena nivel, ubicación, sentido
/// y dimensiones; en el acero, el nivel, la ubicación y los datos del anfitrión. El nivel
/// se escribe por su NOMBRE en el parámetro "MelteLor.Nivel".
/// </summary>
public static class ParametrosMetrado
{
    /// <summary>Nombre del archivo de parámetros compartidos del motor MelteLor.</summary>
    public const string ArchivoCompartidos = "MelteLor_parametros.txt";
    /// <summary>Definición de un parámetro compartido: nombre + GUID fijo.</summary>
    public sealed record Definicion(
      string Nombre, Guid Guid, bool Longitud, string Descripcion);

    /// <summary>
    /// Each parameter is found on elements by its fixed GUID, not by name; Longitud true makes it a
    /// length parameter and false a text one.
    /// </summary>
    public static readonly Definicion Nivel = new("MelteLor.Nivel",
      new Guid("2f8e3041-6c7d-4e7a-9b0c-6d2f0a0e1a01"), false,
      "Nivel del elemento (escrito por el metrado)");
    public static readonly Definicion Ubicacion = new("MelteLor.Ubicacion",
      new Guid("2f8e3041-6c7d-4e7a-9b0c-6d2f0a0e1a02"), false,
      "Ubicación detallada (ejes y altura) para el metrado");
    public static readonly Definicion Sentido = new("MelteLor.Sentido",
      new Guid("2f8e3041-6c7d-4e7a-9b0c-6d2f0a0e1a03"), false,
      "Sentido según el ejeo en planta");
    public static readonly Definicion Anfitrion = new("MelteLor.Anfitrion",
      new Guid("2f8e3041-6c7d-4e7a-9b0c-6d2f0a0e1a04"), false,
      "Para acero: categoría, tipo e id del elemento anfitrión");
    public static readonly Definicion Largo = new("MelteLor.Largo",
      new Guid("2f8e3041-6c7d-4e7a-9b0c-6d2f0a0e1a05"), true,
      "Largo — lo más largo en planta");
    public static readonly Definicion Ancho = new("MelteLor.Ancho",
      new Guid("2f8e3041-6c7d-4e7a-9b0c-6d2f0a0e1a06"), true,
      "Ancho — lo más corto en planta");
    public static readonly Definicion Alto = new("MelteLor.Alto",
      new Guid("2f8e3041-6c7d-4e7a-9b0c-6d2f0a0e1a07"), true,
      "Alto — altura en planta (Alto estructural de vigas)");

    /// <summary>Todos los parámetros del metrado.</summary>
    public static readonly Definicion[] Todas = new[] {
    Nivel, Ubicacion, Sentido, Anfitrion, Largo, Ancho, Alto };

    /// <summary>Categorías sobre las que se asignan (deben poder recibirlos).</summary>
    public static readonly BuiltInCategory[] Categorias = new[] {
    BuiltInCategory.OST_Walls,
    BuiltInCategory.OST_Floors,
    BuiltInCategory.OST_Roofs,
    BuiltInCategory.OST_Ceilings,
    BuiltInCategory.OST_StructuralColumns,
    BuiltInCategory.OST_StructuralFraming,
    BuiltInCategory.OST_Windows,
    BuiltInCategory.OST_Doors,
    BuiltInCategory.OST_StructuralFoundation,
    BuiltInCategory.OST_FabricReinforcement,
    BuiltInCategory.OST_Rebar,
    };

    /// <summary>
    /// Asegura los parámetros compartidos, su binding ("Datos generales") y su grupo de
    /// propiedades. Idempotente: run tras run encuentra lo que ya existe.
    /// </summary>
    public static void Asegurar(Document doc)
    {
        // The category set is built once and shared by every binding below, so all seven
        // parameters end up on the same categories.
        Autodesk.Revit.ApplicationServices.Application app = doc.Application;

        // 1) Bindings (qué categorías) y parámetros de PROYECTO — no dependen del archivo
        //    de compartidos.
        CategorySet cats = app.Create.NewCategorySet();
        foreach (BuiltInCategory bic in Categorias)
        {
            Category c = Category.GetCategory(doc, bic);
            // Categories missing from this document or refusing bound parameters are left out
            // instead of failing the insert.
            if (c is not null && c.AllowsBoundParameters) cats.Insert(c);
        }

        // 2) Archivo de compartidos: siempre el del motor MelteLor.
        string ficheroOriginal = app.SharedParametersFilename;
        // Path.Combine gives a path under the user's roaming application data folder.
        string rutaSp = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelteLor", ArchivoCompartidos);
        // CreateDirectory does nothing when the folder already exists, so repeated runs are
        // harmless.
        _ = Directory.CreateDirectory(Path.GetDirectoryName(rutaSp) !);
        if (!File.Exists(rutaSp))
        {
            File.WriteAllText(rutaSp, "");
        }

        try
        {
            // Revit opens whatever file SharedParametersFilename names, so the path is switched
            // first and restored in the finally block.
            app.SharedParametersFilename = rutaSp;
            DefinitionFile sp = app.OpenSharedParameterFile();
            // The indexer yields null when the group is absent, and only then is the group
            // created.
            DefinitionGroup grupo = sp.Groups["MelteLor"]
              ?? sp.Groups.Create("MelteLor");

            // The flow below keeps whatever definition already has this name in the group,
            // whatever its GUID; a definition is only created when the name is missing.
            foreach (Definicion definicion in Todas)
            {
                // Si no existe en el grupo se crea con su GUID fijo; si ya existe con
                // otro GUID se conserva la definición existente.
                if (grupo.Definitions[definicion.Nombre] is not ExternalDefinition previo
                  || previo.GUID != definicion.Guid)
                {
                    // Length parameters use the length spec, in internal units, and all others use
                    // plain text.
                    ExternalDefinitionCreationOptions opciones = new(
                      definicion.Nombre,
                      definicion.Longitud ? SpecTypeId.Length : SpecTypeId.String.Text)
                    {
                        GUID = definicion.Guid,
                        Description = definicion.Descripcion,
                    };
                    previo = grupo.Definitions[definicion.Nombre] is ExternalDefinition viejo
                      ? viejo
                      : (ExternalDefinition)grupo.Definitions.Create(opciones);
                }
                ExternalDefinition definicionFinal = previo;

                InstanceBinding binding = new(cats);
                // Insert returns false when the definition is already bound in the project.
                if (!doc.ParameterBindings.Insert(definicionFinal, binding, GroupTypeId.Data))
                {
                    // Ya existía con otras categorías: ReInsert amplía el binding
                    // conservando los valores ya escritos.
                    _ = doc.ParameterBindings.ReInsert(definicionFinal, binding, GroupTypeId.Data);
                }
            }
        }
        finally
        {
            // El archivo de compartidos es del usuario: se restaura.
            try { app.SharedParametersFilename = ficheroOriginal; } catch { }
        }
    }

    /// <summary>
    /// Totals returned by Llenar: elements filled, rebar filled, and warnings for the caller.
    /// </summary>
    public sealed class Resultado
    {
        public int Elementos;
        public int Acero;
        public List<string> Avisos { get; } = new();
    }

    /// <summary>
    /// Rellena nivel, ubicación y dimensiones en los elementos de metrado (sólo en los de
    /// <paramref name="limitar"/> cuando se indica) y nivel, ubicación y anfitrión en el acero.
    /// </summary>
    public static Resultado Llenar(
      Document doc, ICollection<ElementId>? limitar)
    {
        // Levels are indexed by id so that level lookups during both passes do not re-query the
        // document.
        Dictionary<ElementId, Level> niveles = new FilteredElementCollector(doc)
          .OfClass(typeof(Level)).Cast<Level>().ToDictionary(l => l.Id);
        // The warning below lets the caller know that locations are built from coordinates, not
        // from grid names.
        UbicadorEjes ejes = new(doc);
        Resultado resultado = new();

        if (!ejes.HayEjes)
        {
            resultado.Avisos.Add(
              "No hay ejes en este modelo: la ubicación se calcula por coordenadas.");
        }

        // Categorías de metrado salvo el acero, que se trata aparte con su anfitrión.
        ElementMulticategoryFilter filtro = new(
          Categorias.Where((BuiltInCategory bic) => bic
            != BuiltInCategory.OST_Rebar).ToList());

        // WherePasses(..).WhereElementIsNotElementType() se revisa en memoria: así
        // limitar por ids no parte de toda la base del proyecto.
        IEnumerable<Element> arranque = limitar is null
          ? new FilteredElementCollector(doc)
            .WherePasses(filtro).WhereElementIsNotElementType()
          : limitar.Select(doc.GetElement).Where(d => d is not null
            && filtro.PassesFilter(d)
            && d is not ElementType);

        // Maps each filled element's id to its level and location, so the rebar pass can reuse
        // them instead of recomputing them per bar.
        Dictionary<ElementId, (string nivel, string ubicacion)> padres = new();
        foreach (Element elem in arranque)
        {
            try
            {
                // Only the first item of the tuple, the level text, is written.
                string nivel = MetradoServicio.NivelDe(doc, elem, niveles).Item1;
                // A null result means no usable solid geometry; the element still gets its level
                // and empty location and direction.
                ElementDimensions? solido = Medir(elem);
                string ubic = "";
                string sent = "";
                if (solido is ElementDimensions s)
                {
                    if (s.Lineal)
                    {
                        ubic = ejes.Linea(s.Start, s.End);
                        XYZ u = s.End - s.Start;
                        // Direction comes from the larger plan component; a vector (3, 4) gives
                        // "Y", and a tie such as (2, 2) gives "X".
                        sent = Math.Abs(u.X) >= Math.Abs(u.Y) ? "X" : "Y";
                    }
                    else if (elem is Floor
                      || elem.Category?.BuiltInCategory == BuiltInCategory.OST_Floors)
                    {
                        // Floors are located by their model bounding box, since a single point
                        // would not describe a slab spread across several grid bays.
                        ubic = ejes.Rango(elem.get_BoundingBox(null));
                    }
                    else
                    {
                        // Other non-linear elements, such as columns or doors, are located at the
                        // midpoint of the measured span.
                        ubic = ejes.Punto((s.Start + s.End) / 2);
                    }
                    SetDouble(elem, ParametrosMetrado.Largo, s.Largo);
                    SetDouble(elem, ParametrosMetrado.Ancho, s.Ancho);
                    double espesor;
                    // Only floors read their type thickness; if that value is zero or missing, the
                    // measured vertical extent is used as the height.
                    if (elem is not Floor) espesor = 0;
                    else espesor = elem.get_Parameter(
            BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)
            is Parameter parametro ? parametro.AsDouble() : 0;
                    SetDouble(elem, ParametrosMetrado.Alto,
            espesor > 1e-6 ? espesor : s.Alto);
                }
                SetString(elem, ParametrosMetrado.Nivel, nivel);
                SetString(elem, ParametrosMetrado.Ubicacion, ubic);
                SetString(elem, ParametrosMetrado.Sentido, sent);
                // Recorded only on success, so a failed host falls back to a recomputed level and
                // an empty location in the rebar pass.
                padres[elem.Id] = (nivel, ubic);
                resultado.Elementos++;
            }
            catch (Exception ex)
            {
                // Un elemento que falla se avisa y se sigue con el resto.
                resultado.Avisos.Add(string.Format(
          "{0} (Id {1}): {2}", elem.Name, elem.Id.Value,
          ex.Message));
            }
        }

        // Aceros: nivel y ubicación del elemento anfitrión.
        IEnumerable<Rebar> aceros = new FilteredElementCollector(doc)
          .OfClass(typeof(Rebar)).Cast<Rebar>();
        // With a selection, a bar is processed if it or its host was selected, so selecting a beam
        // also updates its bars.
        if (limitar is not null)
        {
            HashSet<ElementId> ids = new(limitar);
            aceros = aceros.Where((Rebar r) => ids.Contains(r.Id)
              || ids.Contains(r.GetHostId()));
        }
        foreach (Rebar r in aceros)
        {
            Element? anfitrion = doc.GetElement(r.GetHostId());
            // Bars with no host element are skipped and not counted.
            if (anfitrion is null) continue;

            // Hosts outside the first pass, whether they failed, lie in other categories or were
            // not selected, get their level recomputed and an empty location.
            if (!padres.TryGetValue(anfitrion.Id, out (string nivel, string ubicacion) p))
            {
                string nivel = MetradoServicio.NivelDe(doc, anfitrion, niveles).Item1;
                p = (nivel, "");
            }
            // Family instances report their symbol name; other hosts report the name of their
            // element type, falling back to the element's own name.
            string tipo = anfitrion is FamilyInstance fam
              ? fam.Symbol?.Name ?? anfitrion.Name
              : doc.GetElement(anfitrion.GetTypeId())?.Name ?? anfitrion.Name;
            SetString(r, ParametrosMetrado.Nivel, p.nivel);
            SetString(r, ParametrosMetrado.Ubicacion, p.ubicacion);
            // The text reads like "<category> <type> (Id 12345)".
            SetString(r, ParametrosMetrado.Anfitrion, string.Format("{0} {1} (Id {2})",
              MetradoServicio.NombreCategoria(anfitrion), tipo, anfitrion.Id.Value));
            resultado.Acero++;
        }

        return resultado;
    }

    /// <summary>
    /// Escribe el parámetro de TEXTO sólo si es editable y su valor cambia.
    /// </summary>
    private static void SetString(Element d, Definicion definicion, string f)
    {
        // The value is written only when it differs; a null current value differs from "", so an
        // empty string is still written once.
        if (d.get_Parameter(definicion.Guid) is Parameter parametro && !parametro.IsReadOnly
          && parametro.StorageType == StorageType.String
          && parametro.AsString() != f) parametro.Set(f);
    }

    private static void SetDouble(Element d, Definicion definicion, double f)
    {
        // The tolerance of 1e-6 internal units avoids rewriting values that differ only by
        // floating-point noise.
        if (d.get_Parameter(definicion.Guid) is Parameter parametro && !parametro.IsReadOnly
      && parametro.StorageType == StorageType.Double
      && Math.Abs(parametro.AsDouble() - f) > 1e-6) parametro.Set(f);
    }

    /// <summary>
    /// Eje longitudinal por la dirección del elemento y dimensiones en un marco alineado
    /// con él, no con los ejes globales, para que un muro diagonal no sea un rectángulo
    /// enorme.
    /// </summary>
    private static ElementDimensions? Medir(Element elem)
    {
        // Lineal becomes true only for straight location lines with a non-vertical direction;
        // Largo and Ancho then follow the line rather than being sorted.
        bool lineal = false;
        XYZ eje;
        XYZ origen;
        if (elem.Location is LocationCurve loc
          && loc.Curve is Line linea && elem is not Floor)
        {
            // The direction is flattened to plan; a vertical line becomes zero-length and falls
            // back to the X axis.
            eje = new XYZ(linea.Direction.X, linea.Direction.Y, 0);
            if (eje.GetLength() < 1e-9) eje = XYZ.BasisX;
            else lineal = true;
            origen = linea.GetEndPoint(0);
        }
        else if (elem is FamilyInstance fi)
        {
            Transform tr = fi.GetTransform();
            // Family instances take their own X axis, so a rotated column is measured along its
            // sides.
            eje = new XYZ(tr.BasisX.X, tr.BasisX.Y, 0);
            if (eje.GetLength() < 1e-9) eje = XYZ.BasisX;
            origen = tr.Origin;
        }
        else
        {
            // Anything else, floors included, is measured against the global axes from the origin.
            eje = XYZ.BasisX; origen = XYZ.Zero;
        }
        eje = eje.Normalize();
        // Z × axis gives the plan perpendicular turned 90° counter-clockwise; an axis of (1,0,0)
        // gives (0,1,0).
        XYZ transv = XYZ.BasisZ.CrossProduct(eje);

        double minu = double.MaxValue, maxu = double.MinValue;
        double minv = double.MaxValue, maxv = double.MinValue;
        double minz = double.MaxValue, maxz = double.MinValue;
        // Fine detail level is requested so the solids include the full modelled geometry.
        Options opciones = new() { DetailLevel = ViewDetailLevel.Fine };
        foreach (Solid solido in GetSolids(elem.get_Geometry(opciones)))
        foreach (object borde in solido.Edges)
        foreach (XYZ extremo in ((Edge)borde).Tessellate())
        {
            // Points are projected onto the plan relative to the origin, while height is tracked
            // on its own from the raw Z.
            XYZ r = new(extremo.X - origen.X, extremo.Y - origen.Y, 0);
            double u = r.DotProduct(eje), v = r.DotProduct(transv);
            minu = Math.Min(minu, u); maxu = Math.Max(maxu, u);
            minv = Math.Min(minv, v); maxv = Math.Max(maxv, v);
            minz = Math.Min(minz, extremo.Z); maxz = Math.Max(maxz, extremo.Z);
        }
        // The minimum exceeds the maximum only if no point was visited, meaning no solid had
        // edges.
        if (minu > maxu) return null;

        // For a wall drawn from (0,0) to (10,0) and 0.5 thick, u spans 0 to 10 and v spans −0.25
        // to 0.25, giving Largo 10 and Ancho 0.5.
        double largo = maxu - minu;
        double ancho = maxv - minv;
        // Start and End lie at z = 0 on the mid-width line, at the two ends of the measured span
        // along the axis.
        XYZ a = new(origen.X, origen.Y, 0);
        double vMedio = (minv + maxv) / 2;
        return new ElementDimensions
        {
            Lineal = lineal,
            Start = a + eje * minu + transv * vMedio,
            End = a + eje * maxu + transv * vMedio,
            Largo = lineal ? largo : Math.Max(largo, ancho),
            Ancho = lineal ? ancho : Math.Min(largo, ancho),
            Alto = maxz - minz,
        };
    }

    /// <summary>
    /// Nested geometry instances are unpacked recursively so that family geometry is measured in
    /// model coordinates.
    /// </summary>
    internal static IEnumerable<Solid> GetSolids(GeometryElement? geo)
    {
        if (geo is null) yield break;
        foreach (GeometryObject obj in geo)
        {
            // Solids with near-zero volume are skipped so that empty placeholder solids do not
            // widen the ranges.
            if (obj is Solid un && un.Volume > 1e-9) yield return un;
            else if (obj is GeometryInstance instancia)
          foreach (Solid interior in GetSolids(instancia.GetInstanceGeometry()))
              yield return interior;
        }
    }

    /// <summary>
    /// Plan length and width in the element's own frame, its height, and the mid-width segment used
    /// for location and direction.
    /// </summary>
    private readonly struct ElementDimensions
    {
        public bool Lineal { get; init; }
        public XYZ Start { get; init; }
        public XYZ End { get; init; }
        public double Largo { get; init; }
        public double Ancho { get; init; }
        public double Alto { get; init; }
    }
}
