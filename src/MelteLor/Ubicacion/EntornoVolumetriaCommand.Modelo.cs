/*
 * Supplies the context-massing command's helpers: reading street segments from a JSON response,
 * measuring the plan extent of the model's building elements, building extruded solids in metres,
 * testing their overlap with another solid, and creating or reusing named materials whose
 * appearance asset is kept in step with the material colour. ObtenerMaterial chains into
 * ObtenerAspecto and AplicarColorAspecto, so the material, its appearance asset and that asset's
 * colour properties end up consistent. Methods that create or edit elements (the 3D view,
 * materials, appearance assets) change the document and need the caller's open Revit transaction.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using MelteLor.Comun;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Trae el ENTORNO EDIFICADO: las edificaciones y vias del contexto del predio como
    /// MASAS generadas en el mismo Revit, con materiales propios y una vista 3D propia.
    /// </summary>
    public partial class EntornoVolumetriaCommand : ComandoSeguro
    {
        /// <summary>
        /// Crea la vista 3D propia de MelteLor si aun no existe: isometrica, sombreada con
        /// aristas y sin niveles.
        /// </summary>
        private static void AsegurarVista3D(Document doc)
        {
            // The view is matched by exact name and templates are ignored, so a view template
            // carrying the same name does not stop a new view from being created.
            if (new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .Any(v => !v.IsTemplate && v.Name == Resources.Messages.bSH()))
                return; // reutiliza la vista 3D propia de MelteLor
            // First throws if the document has no three-dimensional view family type; nothing here
            // catches that.
            var tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            var vista = View3D.CreateIsometric(doc, tipo.Id);
            vista.Name = Resources.Messages.bSH();
            vista.DisplayStyle = DisplayStyle.ShadingWithEdges;
            // Hiding the levels category can fail for some views; the failure is swallowed so the
            // view still exists, only with levels visible.
            try { vista.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Levels), true); } catch { }
        }

        /// <summary>Lado de la via con vereda.</summary>
        private enum SideOption { Ninguno, Izquierda, Derecha, Ambos }

        /// <summary>Tramo de via: eje, ancho y veredas.</summary>
        private sealed record SpaceRecord(long Id, string Tipo,
            List<(double X, double Y)> Eje, double? Ancho, SideOption Vereda, double? AnchoVereda, bool Area);

        /// <summary>Huella de una edificacion del entorno.</summary>
        private sealed partial record BuildingFootprint(long Id, List<(double X, double Y)> Contorno,
            double? Altura, double? Pisos, string Nombre, string Uso, bool Microsoft = false,
            string FuenteIa = "Microsoft", double? AlturaSat = null);

        /// <summary>
        /// Caja en planta de los elementos constructivos del modelo. Devuelve null si no
        /// hay ninguno o si la caja supera el doble de <paramref name="radio"/> en algun sentido.
        /// </summary>
        internal static (double Mnx, double Mny, double Mxx, double Mxy)? LimitesDelModelo(Document doc, double radio, bool conPisos)
        {
            // Elementos constructivos del modelo; los pisos solo si se piden.
            var categorias = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Walls,                   // -2000011
                BuiltInCategory.OST_Roofs,                   // -2000035
                BuiltInCategory.OST_StructuralColumns,       // -2001330
                BuiltInCategory.OST_StructuralFraming,       // -2001320
                BuiltInCategory.OST_StructuralFoundation,    // -2001300
                BuiltInCategory.OST_Stairs,                  // -2000120
                BuiltInCategory.OST_Columns                  // -2000100
            };
            if (conPisos)
                categorias.Add(BuiltInCategory.OST_Floors); // -2000032
            var filtro = new ElementMulticategoryFilter(categorias);
            // These sentinels matter: if no element yields a bounding box, mnx stays above mxx and
            // the check below returns null.
            double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
            foreach (var e in new FilteredElementCollector(doc).WherePasses(filtro).WhereElementIsNotElementType())
            {
                // A null view gives the model-space box; elements without geometry return null and
                // add nothing to the extent.
                var b = e.get_BoundingBox(null);
                if (b == null) continue;
                mnx = Math.Min(mnx, b.Min.X); mny = Math.Min(mny, b.Min.Y);
                mxx = Math.Max(mxx, b.Max.X); mxy = Math.Max(mxy, b.Max.Y);
            }
            // The comparison uses Revit internal units (feet), so radio must be given in feet; for
            // example, with radio = 100 a box 180 ft wide is kept and one 250 ft wide gives null.
            if (mnx > mxx || mxx - mnx > 2 * radio || mxy - mny > 2 * radio) return null;
            return (mnx, mny, mxx, mxy);
        }

        /// <summary>True si el contorno, extruido un metro, comparte mas de un metro cubico con el solido.</summary>
        private static bool IntersectaSolido(CurveLoop contorno, double altura, Solid solido, ElementId material)
        {
            try
            {
                // The loop is extruded 1 m (3.2808 ft) upward from its own elevation, so it only
                // meets solido if the loop sits at a height that solido occupies.
                var S = BooleanOperationsUtils.ExecuteBooleanOperation(
                    GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { contorno }, XYZ.BasisZ,
                        FeetPerMeter, new SolidOptions(material, ElementId.InvalidElementId)),
                    solido, BooleanOperationsType.Intersect);
                // Dividing by 35.3147 turns cubic feet into cubic metres; a footprint overlapping
                // solido by 0.8 m² over the whole metre of height gives 0.8 m³ and returns false. A
                // failed boolean operation also returns false.
                return S != null && S.Volume / 35.31466672148858 > 1d;
            }
            catch { return false; }
        }

        /// <summary>Material propio por nombre: lo reutiliza si ya existe con aspecto, o lo crea
        /// con el color dado y le asigna un aspecto. Devuelve su Id.</summary>
        private static ElementId ObtenerMaterial(Document doc, string nombre, Color color, params string[] pistas)
        {
            // The first material with exactly this name is used, and the name is the only key.
            var m = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                .FirstOrDefault(x => x.Name == nombre);
            // For an existing material that already has an appearance, the colour argument color is
            // ignored; its own colour is written into the asset, so a colour changed on the
            // material carries over to rendering.
            if (m != null && m.AppearanceAssetId != ElementId.InvalidElementId)
            {
                AplicarColorAspecto(doc, m, m.Color); // re-lee su color y lo pinta en el aspecto
                return m.Id;
            }
            // An existing material without an appearance keeps its colour; only a newly created
            // material takes color.
            if (m == null)
            {
                m = (Material)doc.GetElement(Material.Create(doc, nombre));
                m.Color = color;
            }
            global::Geometry.MaterialAppearance.ApplyAppearance(doc, m, pistas);
            // This is the fallback when ApplyAppearance leaves no asset; if ObtenerAspecto also
            // gives null, the material stays without an appearance and AplicarColorAspecto does
            // nothing.
            if (m.AppearanceAssetId == ElementId.InvalidElementId)
            {
                var aspecto = ObtenerAspecto(doc, nombre);
                if (aspecto != null)
                    m.AppearanceAssetId = aspecto.Id;
            }
            AplicarColorAspecto(doc, m, m.Color);
            return m.Id;
        }

        /// <summary>Aspecto con el nombre dado; si no esta, duplica uno existente o lo crea
        /// desde la biblioteca. Null si no se puede.</summary>
        private static AppearanceAssetElement? ObtenerAspecto(Document doc, string nombre)
        {
            try
            {
                var existentes = new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement))
                    .Cast<AppearanceAssetElement>().ToList();
                // The lookup order is: an asset with the requested name, then a duplicate of the
                // first asset that has a rendering asset, then a new asset from the first
                // appearance asset in the application library.
                var existente = existentes.FirstOrDefault(a => a.Name == nombre);
                if (existente != null)
                    return existente;
                // Duplicar crea un aspecto propio en vez de colorear el de otro material.
                var base_ = existentes.FirstOrDefault(a => a.GetRenderingAsset() != null);
                if (base_ != null)
                    return base_.Duplicate(nombre);
                var asset = doc.Application.GetAssets(AssetType.Appearance)
                    .FirstOrDefault(a => a != null);
                return asset != null ? AppearanceAssetElement.Create(doc, nombre, asset) : null;
            }
            catch { return null; }
        }

        /// <summary>Pone el color dado en las propiedades de color editables del aspecto del
        /// material, quitando las texturas conectadas.</summary>
        private static void AplicarColorAspecto(Document doc, Material material, Color color)
        {
            if (material.AppearanceAssetId == ElementId.InvalidElementId) return;
            try
            {
                // The using declaration disposes the edit scope whether it was committed,
                // cancelled or left by an exception.
                using var s = new AppearanceAssetEditScope(doc);
                var v = s.Start(material.AppearanceAssetId);
                var m = false;
                // The property names are collected into a list first, and each colour property is
                // then fetched again by name before it is edited.
                foreach (var nombre in Enumerable.Range(0, v.Size).Select(i => v.Get(i).Name)
                             .Where(q => !string.IsNullOrEmpty(q)).ToList())
                    if (v.FindByName(nombre) is AssetPropertyDoubleArray4d d && d.IsEditable())
                    {
                        var k = d.GetValueAsColor();
                        // A property is written only if its RGB differs from color or a texture is
                        // connected, so assets that already match cause no edit.
                        if (k.Red != color.Red || k.Green != color.Green || k.Blue != color.Blue
                            || d.NumberOfConnectedProperties != 0)
                        {
                            // Removing the connected asset drops any texture map, so the flat
                            // colour shows in shaded and rendered views.
                            if (d.NumberOfConnectedProperties > 0) d.RemoveConnectedAsset();
                            d.SetValueAsColor(color); m = true;
                        }
                    }
                // The edit is committed only when at least one property changed; otherwise it is
                // cancelled and the asset is left untouched.
                if (m) s.Commit(true); else s.Cancel();
            }
            catch { }
        }

        /// <summary>Lee los tramos de via de la respuesta: eje, ancho, veredas y si es un area.</summary>
        private static List<SpaceRecord> LeerVias(string json)
        {
            var vias = new List<SpaceRecord>();
            // Malformed JSON makes Parse throw; this method does not catch it.
            using var documento = JsonDocument.Parse(json);
            // A response without the element array gives an empty list rather than an error.
            if (!documento.RootElement.TryGetProperty(Resources.Messages.arc(), out var elementos)) return vias;
            foreach (var elemento in elementos.EnumerateArray())
            {
                var etiquetas = ReadStringProperties(elemento);
                if (etiquetas.TryGetValue(Resources.Messages.ark(), out var tipo)
                    && elemento.TryGetProperty(Resources.Messages.Tq(), out var geometria))
                {
                    // The width goes through ReadNumber with the bounds 1.01 and 79.99 and stays
                    // null when ReadNumber yields no value.
                    double? ancho = ReadNumber(etiquetas, Resources.Messages.ard(), 1.01, 79.99);
                    // The side comes from the explicit sidewalk tag when present; otherwise the
                    // curb tag is mapped to one of two values; otherwise a default value is used.
                    var lado = etiquetas.TryGetValue(Resources.Messages.bSd(), out var veredaEtiqueta)
                        ? veredaEtiqueta
                        : etiquetas.TryGetValue(Resources.Messages.bSE(), out var bordillo)
                            ? bordillo == Resources.Messages.arM() ? Resources.Messages.arM() : Resources.Messages.bSe()
                            : Resources.Messages.bu();
                    // Any side value not recognised here, including the default, becomes
                    // SideOption.Ambos.
                    var vereda = lado == Resources.Messages.arM() || lado == Resources.Messages.nn() ? SideOption.Ninguno
                        : lado == Resources.Messages.asF() ? SideOption.Izquierda
                        : lado == Resources.Messages.asG() ? SideOption.Derecha : SideOption.Ambos;
                    // Four tag keys are tried in order and the first that yields a number wins;
                    // all use the bounds 0.5 to 10.
                    double? anchoVereda = ReadNumber(etiquetas, Resources.Messages.bSF(), 0.5, 10)
                        ?? ReadNumber(etiquetas, Resources.Messages.bSf(), 0.5, 10)
                        ?? ReadNumber(etiquetas, Resources.Messages.bSG(), 0.5, 10)
                        ?? ReadNumber(etiquetas, Resources.Messages.bSg(), 0.5, 10);
                    var eje = ReadPoints(geometria);
                    // A segment counts as an area only when the tag has the expected value and its
                    // axis has at least four points.
                    bool area = etiquetas.TryGetValue(Resources.Messages.XJ(), out var areaEtiqueta)
                        && areaEtiqueta == Resources.Messages.arL() && eje.Count >= 4;
                    // Segments with fewer than two axis points are dropped, and a missing id
                    // becomes 0.
                    if (eje.Count >= 2)
                        vias.Add(new SpaceRecord(
                            elemento.TryGetProperty(Resources.Messages.atg(), out var id) ? id.GetInt64() : 0L,
                            tipo, eje, ancho, vereda, anchoVereda, area));
                }
            }
            return vias;
        }

        /// <summary>Caja en planta (minX, minY, maxX, maxY) de los inicios de las curvas del contorno.</summary>
        internal static (double, double, double, double) LimitesDelContorno(CurveLoop contorno)
        {
            // Only curve start points are used; for a closed loop these are all the vertices, but
            // an arc bulging past them is not included. An empty loop makes Min throw.
            var puntos = contorno.Select(c => c.GetEndPoint(0)).ToList();
            return (puntos.Min(p => p.X), puntos.Min(p => p.Y), puntos.Max(p => p.X), puntos.Max(p => p.Y));
        }

        /// <summary>Esquinas de un rectangulo centrado en el punto, con las semianchuras dadas.</summary>
        internal static XYZ[] EsquinasRectangulo(XYZ centro, double mediaX, double mediaY)
        {
            // The corners run counterclockwise at the centre's Z; for example, centre (0,0,0) with
            // half-widths 2 and 1 gives (-2,-1), (2,-1), (2,1), (-2,1).
            return new[]
            {
                centro + new XYZ(-mediaX, -mediaY, 0),
                centro + new XYZ(mediaX, -mediaY, 0),
                centro + new XYZ(mediaX, mediaY, 0),
                centro + new XYZ(-mediaX, mediaY, 0)
            };
        }

        /// <summary>Extruye el contorno desde la cota dada con la altura dada, ambas en metros.</summary>
        internal static Solid ExtruirDesdeCota(CurveLoop contorno, double cota, double altura, ElementId material)
        {
            // The elevation is added to the loop's existing Z after conversion to feet; for
            // example, cota 3 and altura 10 place the base 9.84 ft above the loop and make the
            // solid 32.81 ft tall, carrying the given material.
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop>
                {
                    CurveLoop.CreateViaTransform(contorno, Transform.CreateTranslation(new XYZ(0, 0, cota * FeetPerMeter)))
                },
                XYZ.BasisZ, altura * FeetPerMeter, new SolidOptions(material, ElementId.InvalidElementId));
        }
    }
}
