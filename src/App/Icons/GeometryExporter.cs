/*
 * Exports a Revit 3D view to a .glb scene and a JSON summary in a local folder, together with room
 * markers and site metadata. Export runs a CustomExporter with a SceneExporter as its context and
 * rejects views that yield no triangles. It takes the camera from perspective views, then hands
 * the output paths, the metadata and the markers to the SceneExporter to write. The two helpers
 * swallow API failures so that rooms or site data never stop the export; they return null or
 * whatever was gathered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace App.Icons
{
    /// <summary>
    /// Counts and output path of one export; in this file only Segundos is set, and the other
    /// values come from the scene exporter.
    /// </summary>
    internal sealed class ExportResult
    {
        public int Triangulos { get; set; }
        public int Mallas { get; set; }
        public int Materiales { get; set; }
        public bool Recortado { get; set; }
        public double Segundos { get; set; }
        public double[] Origen { get; set; }
        public string Ruta { get; set; } = string.Empty;
    }

    internal static class GeometryExporter
    {
        public const int MaxTriangulos = 2_500_000;

        /// <summary>
        /// Default output folder under the user's local application data; Export creates it when
        /// needed.
        /// </summary>
        public static string Carpeta => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SELROTIX", "vista360");

        /// <summary>Exporta la vista 3D a la carpeta indicada (por defecto, Carpeta).</summary>
        public static ExportResult Export(Document aa, View3D ab, string carpeta = null)
        {
            carpeta ??= Carpeta;
            var sw = Stopwatch.StartNew();
            var exportador = new SceneExporter(aa);

            // The exporter is disposed before the totals it collected are read below.
            using (var custom = new CustomExporter(aa, exportador))
            {
                // With geometric objects off, the context receives only tessellated meshes; with
                // ShouldStopOnError off, an element that fails is skipped instead of ending the
                // export.
                custom.IncludeGeometricObjects = false;
                custom.ShouldStopOnError = false;
                custom.Export(ab);
            }

            // Zero triangles means nothing reached the context, so the method throws before any
            // file is written.
            if (exportador.TriangulosTotales == 0)
                throw new InvalidOperationException(
                    "La vista no contiene geometría exportable (párvulos, anotaciones o categorías ocultas).");

            XYZ ojo = null, dir = null;
            // Orthographic views pass null for both the eye and the direction.
            if (ab.IsPerspective)
            {
                var orientacion = ab.GetOrientation();
                ojo = orientacion.EyePosition;
                dir = orientacion.ForwardDirection;
            }

            Directory.CreateDirectory(carpeta);
            var archivoGlb = Path.Combine(carpeta, "escena.glb");
            var resultado = exportador.Export(archivoGlb, Path.Combine(carpeta, "escena.json"), ojo, dir,
                Metadatos(aa), MarcasNumeradas(aa));
            // The elapsed time covers both the Revit export and the writing of the files.
            resultado.Segundos = sw.Elapsed.TotalSeconds;
            return resultado;
        }

        /// <summary>
        /// Una marca por cada habitación colocada del proyecto: su nombre (con el nivel),
        /// su punto de ubicación y su área en m². Si la API falla, lista vacía.
        /// </summary>
        private static List<(string nombre, XYZ punto, double areaM2)> MarcasNumeradas(Document aa)
        {
            var marcas = new List<(string nombre, XYZ punto, double areaM2)>();
            try
            {
                var habitaciones = new FilteredElementCollector(aa)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .OfType<Autodesk.Revit.DB.Architecture.Room>();
                foreach (var habitacion in habitaciones)
                {
                    // Unplaced or unenclosed rooms report zero area and are skipped, as are rooms
                    // without a point location.
                    if (habitacion.Area <= 0) continue;                  // sin colocar
                    if (!(habitacion.Location is LocationPoint ubicacion)) continue;
                    // Takes the ROOM_NAME parameter, falls back to Name when it is absent or null,
                    // and trims the result; the level name is appended after ' · ' only when one
                    // exists.
                    var etiqueta = (habitacion.get_Parameter(BuiltInParameter.ROOM_NAME)
                        ?.AsString() ?? habitacion.Name).Trim();
                    var nivel = habitacion.Level?.Name ?? string.Empty;
                    marcas.Add((
                        nivel.Length > 0 ? etiqueta + " · " + nivel : etiqueta,
                        ubicacion.Point,
                        System.Math.Round(habitacion.Area * 0.3048 * 0.3048, 2)
                    ));
                }
            }
            catch { }
            // A failure partway through keeps the markers added before it, so the list may be
            // partial rather than empty.
            return marcas;
        }

        /// <summary>
        /// Datos de localización del proyecto (SiteLocation: latitud, longitud, zona
        /// horaria, lugar) y el ángulo de la posición del proyecto. Se marca anclado
        /// cuando las coordenadas son las de un sitio sin definir (0,0) o las de la
        /// ubicación predeterminada.
        /// </summary>
        private static Dictionary<string, object> Metadatos(Document aa)
        {
            try
            {
                var sitio = aa.SiteLocation;
                // Returns null both here and on any later failure, so callers get either full
                // metadata or none.
                if (sitio is null) return null;

                var angulo = 0.0;
                // A failing project position leaves the angle at zero and keeps the rest of the
                // location data.
                try
                {
                    var posicion = aa.ActiveProjectLocation?.GetProjectPosition(XYZ.Zero);
                    if (posicion is not null) angulo = posicion.Angle;    // radianes
                }
                catch { angulo = 0.0; }

                // SiteLocation gives radians; for example, 0.7055 rad × 180/π ≈ 40.42°.
                var latitud = sitio.Latitude * 180.0 / Math.PI;
                var longitud = sitio.Longitude * 180.0 / Math.PI;
                // Values are rounded before storing: five decimals for degrees, two for the time
                // zone and six for the angle. anclado is true within 0.01° of (0,0) or within 0.3°
                // of (40.42, −3.70); for example, (40.5, −3.6) is 0.08 and 0.10 away, so it counts
                // as the default.
                return new Dictionary<string, object>
                {
                    ["latitud"] = Math.Round(latitud, 5),
                    ["longitud"] = Math.Round(longitud, 5),
                    ["zonaHoraria"] = Math.Round(sitio.TimeZone, 2),
                    ["anguloNorteGrados"] = Math.Round(angulo * 180.0 / Math.PI, 6),
                    ["lugar"] = sitio.PlaceName ?? string.Empty,
                    ["anclado"] = IsDefaultLocation(latitud, longitud),
                };
            }
            catch { return null; }
        }

        /// <summary>Sitio en blanco (0,0) o la ubicación predeterminada (40,42 N, 3,70 O).</summary>
        internal static bool IsDefaultLocation(double latitud, double longitud) =>
            (Math.Abs(latitud) < 0.01 && Math.Abs(longitud) < 0.01)
            || (Math.Abs(latitud - 40.42) < 0.3 && Math.Abs(longitud + 3.70) < 0.3);
    }
}
