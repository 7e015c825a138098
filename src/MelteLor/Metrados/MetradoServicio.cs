/*
 * The quantity takeoff behind "Metrado a Excel", the model assistant and the other quantity
 * readers: concrete volume per level and element, steel weight per bar diameter and formwork area,
 * plus the small rules they share (what is concrete, what is excluded, which level an element
 * belongs to, the kg/m of a bar type). Exportar writes the result as an .xlsx through Comun's Xlsx.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelteLor.Comun;

namespace MelteLor.Metrados
{
    public static class MetradoServicio
    {
        private const double M3 = 0.028316846592;   // ft³ → m³
        private const double M2 = 0.09290304;       // ft² → m²
        private const double M = 0.3048;            // ft → m

        public sealed class Concreto { public string Nivel = ""; public double Cota; public double Volumen; public string Elemento = ""; }
        public sealed class Acero { public string Nivel = ""; public double Cota; public double Peso; public string Diametro = ""; public double DiametroMm; public double Longitud; }
        public sealed class Encofrado { public string Nivel = ""; public double Cota; public double Area; public string Elemento = ""; }

        public sealed class Resultado
        {
            public List<Concreto> Concreto { get; } = new List<Concreto>();
            public List<Acero> Acero { get; } = new List<Acero>();
            public List<Encofrado> Encofrado { get; } = new List<Encofrado>();
            public List<string> Avisos { get; } = new List<string>();
            /// <summary>m³, kg y m².</summary>
            public double TotalConcreto => Concreto.Sum(c => c.Volumen);
            public double TotalAcero => Acero.Sum(a => a.Peso);
            public double TotalEncofrado => Encofrado.Sum(e => e.Area);
        }

        private static readonly BuiltInCategory[] Categorias =
        {
            BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Stairs,
        };

        /// <summary>Palabras del nombre de tipo que sacan al elemento del concreto (encofrados y ladrillo).</summary>
        private static readonly string[] Excluidas = { "encofrado", "formwork", "ladrillo" };

        /// <summary>
        /// Metrado de los elementos dados (null: todo el proyecto). El acero toma el nivel de su anfitrión.
        /// </summary>
        public static Resultado Calcular(Document doc, ICollection<ElementId>? ids)
        {
            var res = new Resultado();
            var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToDictionary(l => l.Id, l => l);
            IEnumerable<Element> elementos = ids == null
                ? new FilteredElementCollector(doc).WhereElementIsNotElementType()
                : ids.Select(doc.GetElement).Where(e => e != null && !(e is ElementType));
            var ladrillos = GetDirectShapeVolumes(doc);
            var barras = new Dictionary<ElementId, (string, double, double)>();

            foreach (Element el in elementos.ToList())
            {
                string tipo = doc.GetElement(el.GetTypeId())?.Name ?? "";
                if (el is Rebar || el is RebarInSystem)
                {
                    if (!(doc.GetElement(el.GetTypeId()) is RebarBarType barType)) continue;
                    double largo = el is Rebar r ? r.TotalLength : ((RebarInSystem)el).TotalLength;
                    ElementId hostId = el is Rebar r2 ? r2.GetHostId() : ((RebarInSystem)el).GetHostId();
                    var (diametro, mm, kgm) = GetBarWeight(barType, barras, res.Avisos);
                    var nv = NivelDe(doc, doc.GetElement(hostId) ?? el, niveles);
                    res.Acero.Add(new Acero { Nivel = nv.Item1, Cota = nv.Item2, Diametro = diametro, DiametroMm = mm,
                                              Longitud = largo * M, Peso = largo * M * kgm });
                    continue;
                }
                if (el.Category == null || !Categorias.Contains(el.Category.BuiltInCategory)) continue;
                if (el is FamilyInstance fi && fi.SuperComponent != null) continue;

                var nivel = NivelDe(doc, el, niveles);
                if (ContainsExcludedWord(tipo))
                {
                    // Los encofrados modelados dan su área.
                    double area = el.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0.0;
                    if (area > 1e-9 && Excluidas.Take(2).Any(p => tipo.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0))
                        res.Encofrado.Add(new Encofrado { Nivel = nivel.Item1, Cota = nivel.Item2, Area = area * M2, Elemento = NombreCategoria(el) });
                    continue;
                }

                double vol = 0.0;
                foreach (ElementId mid in el.GetMaterialIds(false))
                    if (doc.GetElement(mid) is Material mat && IsConcreteMaterial(mat)) vol += el.GetMaterialVolume(mid);
                // Los ladrillos de techo (DirectShape) ocupan parte del volumen de la losa.
                if (el is Floor && ladrillos.TryGetValue(el.UniqueId, out var lad)) vol = Math.Max(0.0, vol - lad.Item2);
                if (vol <= 1e-9) continue;
                res.Concreto.Add(new Concreto { Nivel = nivel.Item1, Cota = nivel.Item2, Volumen = vol * M3, Elemento = NombreCategoria(el) });
            }
            return res;
        }

        /// <summary>Metrado_[título].xlsx junto al modelo; sin ruta de modelo, en Mis documentos.</summary>
        public static string RutaPorDefecto(Document doc)
        {
            string carpeta = string.IsNullOrEmpty(doc.PathName)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : Path.GetDirectoryName(doc.PathName)!;
            string nombre = string.Concat((doc.Title ?? "").Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(carpeta, "Metrado_" + nombre + ".xlsx");
        }

        /// <summary>Una hoja de resumen y una por rubro (concreto por nivel, acero por diámetro, encofrado por nivel).</summary>
        public static void Exportar(Resultado r, string ruta, string titulo, string descripcion)
        {
            var libro = new Xlsx();
            Hoja resumen = libro.Hoja("Resumen").Titulo("Metrado " + titulo);
            resumen.Fila("Ámbito", descripcion);
            resumen.Encabezado("Rubro", "Cantidad", "Unidad");
            resumen.Fila("Concreto", Math.Round(r.TotalConcreto, 3), "m³");
            resumen.Fila("Acero", Math.Round(r.TotalAcero, 2), "kg");
            resumen.Fila("Encofrado", Math.Round(r.TotalEncofrado, 3), "m²");

            Hoja concreto = libro.Hoja("Concreto");
            concreto.Encabezado("Nivel", "Elemento", "Volumen (m³)");
            foreach (var g in r.Concreto.GroupBy(c => (c.Nivel, c.Cota, c.Elemento)).OrderBy(g => g.Key.Cota))
                concreto.Fila(g.Key.Nivel, g.Key.Elemento, Math.Round(g.Sum(c => c.Volumen), 3));

            Hoja acero = libro.Hoja("Acero");
            acero.Encabezado("Diámetro", "Longitud (m)", "Peso (kg)");
            foreach (var g in r.Acero.GroupBy(a => a.Diametro).OrderBy(g => g.First().DiametroMm))
                acero.Fila(g.Key, Math.Round(g.Sum(a => a.Longitud), 2), Math.Round(g.Sum(a => a.Peso), 2));

            Hoja encofrado = libro.Hoja("Encofrado");
            encofrado.Encabezado("Nivel", "Elemento", "Área (m²)");
            foreach (var g in r.Encofrado.GroupBy(e => (e.Nivel, e.Cota, e.Elemento)).OrderBy(g => g.Key.Cota))
                encofrado.Fila(g.Key.Nivel, g.Key.Elemento, Math.Round(g.Sum(e => e.Area), 3));

            if (r.Avisos.Count > 0)
            {
                Hoja avisos = libro.Hoja("Avisos");
                foreach (string a in r.Avisos) avisos.Fila(a);
            }
            libro.Guardar(ruta);
        }

        /// <summary>
        /// Nivel (nombre y cota en m) del elemento: su nivel asociado, el de su parámetro de nivel,
        /// o el más alto que queda por debajo de su caja.
        /// </summary>
        public static (string, double) NivelDe(Document doc, Element el, Dictionary<ElementId, Level> niveles)
        {
            ElementId id = el.LevelId;
            if (id == null || !niveles.ContainsKey(id))
                id = (el.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM) ?? el.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM))?.AsElementId();
            if (id != null && niveles.TryGetValue(id, out Level nivel)) return (nivel.Name, nivel.Elevation * M);
            BoundingBoxXYZ caja = el.get_BoundingBox(null);
            Level bajo = caja == null ? null : niveles.Values.Where(l => l.Elevation <= caja.Min.Z + 1e-6).OrderByDescending(l => l.Elevation).FirstOrDefault();
            return bajo != null ? (bajo.Name, bajo.Elevation * M) : ("Sin nivel", 0.0);
        }

        public static string NombreCategoria(Element el) => el.Category?.Name ?? "";

        /// <summary>
        /// Muros y losas de concreto llevan encofrado; las losas apoyadas en el terreno y los tipos
        /// excluidos no.
        /// </summary>
        public static bool NeedsFormwork(Document doc, Element el, string nombreTipo)
        {
            if (ContainsExcludedWord(nombreTipo)) return false;
            if (el is Floor && IsSlabOnGrade(nombreTipo)) return false;
            return el.GetMaterialIds(false).Select(doc.GetElement).OfType<Material>().Any(IsConcreteMaterial);
        }

        public static bool IsConcreteMaterial(Material mat)
        {
            string texto = (mat.Name ?? "") + " " + (mat.MaterialClass ?? "");
            return new[] { "concreto", "concrete", "hormigón", "hormigon", "cimiento" }
                .Any(p => texto.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Losa sobre terreno (falso piso, contrapiso, solado): sin encofrado de fondo.</summary>
        public static bool IsSlabOnGrade(string nombreTipo)
            => new[] { "falso piso", "contrapiso", "solado", "slab on grade", "sobre terreno" }
                .Any(p => (nombreTipo ?? "").IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);

        public static bool ContainsExcludedWord(string nombreTipo)
            => Excluidas.Any(p => (nombreTipo ?? "").IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Ladrillos de techo (DirectShape de SlabBrickService) por UniqueId de su losa: cantidad y volumen en ft³.
        /// </summary>
        public static Dictionary<string, (int, double)> GetDirectShapeVolumes(Document doc)
        {
            var porLosa = new Dictionary<string, (int, double)>();
            foreach (DirectShape ds in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                         .Where(d => d.ApplicationId == SlabBrickService.ApplicationId && !string.IsNullOrEmpty(d.ApplicationDataId)))
            {
                double vol = ds.get_Geometry(new Options())?.OfType<Solid>().Sum(s => s.Volume) ?? 0.0;
                porLosa.TryGetValue(ds.ApplicationDataId, out var previo);
                porLosa[ds.ApplicationDataId] = (previo.Item1 + 1, previo.Item2 + vol);
            }
            return porLosa;
        }

        /// <summary>
        /// Diámetro (etiqueta y mm) y kg/m del tipo de barra, guardados por tipo. El diámetro sale del
        /// nombre si lo dice; si no, del nominal, o del modelo si no hay nominal. kg/m = 7850 kg/m³ · π d²/4.
        /// </summary>
        public static (string, double, double) GetBarWeight(RebarBarType tipo, Dictionary<ElementId, (string, double, double)> cache, List<string> avisos)
        {
            if (cache.TryGetValue(tipo.Id, out var guardado)) return guardado;
            double mm = DiametroDelNombre(tipo.Name) ?? (tipo.BarNominalDiameter > 0 ? tipo.BarNominalDiameter : tipo.BarModelDiameter) * 304.8;
            if (mm <= 0) avisos.Add("Tipo de barra sin diámetro: " + tipo.Name);
            double kgm = 7850.0 * Math.PI * Math.Pow(mm / 1000.0, 2) / 4.0;
            string etiqueta = string.IsNullOrWhiteSpace(tipo.Name) ? mm.ToString("0.#", CultureInfo.InvariantCulture) + " mm" : tipo.Name.Trim();
            return cache[tipo.Id] = (etiqueta, mm, kgm);
        }

        /// <summary>El diámetro en mm que dice el nombre de un tipo de barra; null si no lo dice.</summary>
        public static double? DiametroDelNombre(string nombre) => Formulario.Diametro(nombre);
    }
}
