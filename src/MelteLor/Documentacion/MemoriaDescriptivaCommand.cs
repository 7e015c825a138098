/*
 * Drafts the project's descriptive report as a Word document and then saves it. It first checks
 * the license, requires an open project and collects the user's choices from a dialog. It then
 * fills one Docx in a fixed section order: project data, lot, rooms per level, a floor area table
 * computed by CuadroAreas, optional finishes and door/window sections, and a closing observation.
 * Warnings from the shared helpers gather in one alert list that is shown with the summary at the
 * end. Model values arrive in internal feet and are converted through Ft before they are printed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using MelteLor.Ubicacion;

namespace MelteLor.Documentacion
{
    [TransactionAttribute(TransactionMode.Manual)]
    public partial class MemoriaDescriptivaCommand : ComandoSeguro
    {
        /// <summary>
        /// Culture used for the report's numbers and date; "N2" gives two decimals with this
        /// culture's separators.
        /// </summary>
        private static readonly CultureInfo Es =
            CultureInfo.GetCultureInfo("es-PE");

        /// <summary>
        /// Values treated as unfilled project data; Limpiar compares them case-insensitively and
        /// replaces a match with Completar.
        /// </summary>
        private static readonly string[] Relleno =
        {
            "Nombre del proyecto", "Dirección del proyecto", "Número del proyecto", "Estado del proyecto", "Propietario"
        };

        private const string Titulo = "Memoria descriptiva";

        /// <summary>Marcador para datos que no se obtuvieron (se ven al abrir).</summary>
        private const string Completar = "[completar]";

        /// <summary>
        /// Feet-to-meters factor; areas multiply by it twice, e.g. 100 ft² × 0.3048² = 9.29 m².
        /// </summary>
        private const double Ft = 0.3048;

        /// <summary>
        /// Returns Cancelled for a denied license or a closed dialog, Failed for a missing or
        /// family document or a failed save, and Succeeded only after the file is written.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            if (!LicenseGate.IsCommandAllowed(uiapp, GetType(), true))
                return Result.Cancelled;

            Document doc = ModoPrueba.Documento(uiapp);
            if (doc == null || doc.IsFamilyDocument) { message = "Abre un proyecto para producir la memoria."; return Result.Failed; }

            Formulario dlg = new Formulario("Memoria descriptiva", "Verifica y completa los datos del proyecto.");
            dlg.BotonAceptar = "Generar memoria";
            // The dialog's labels are also the keys read back later through LeerCadena and
            // LeerSiNo, so renaming a label means renaming its read as well.
            dlg.Cadena("Propietario (cliente)", "Nombre del propietario, si queda vacío se usa el cliente del proyecto.", string.Empty, false);
            dlg.Cadena("Partidas de terreno", "Dist.Sur, Dist.Norte, Dist.Este, Dist.Oeste (en ese orden), separados por coma.", "Dist.Sur, Dist.Norte, Dist.Este, Dist.Oeste", true);
            dlg.SiNo("Incluir ambientes", "Listar cada ambiente (número, nombre) de cada piso.", true);
            dlg.SiNo("Incluir carpintería", "Listar puertas y ventanas (tipo, ancho y alto).", true);
            dlg.SiNo("Abrir al terminar", "Abrir la memoria en Word al terminar.", true);
            if (!dlg.Mostrar(uiapp))
                return Result.Cancelled;

            // Filled by the LaminaUbicacionCommand helpers and appended to the final summary.
            List<string> alertas = new List<string>();
            Docx word = new Docx();

            ProjectInfo info = doc.ProjectInformation;
            string nombreProyecto = Limpiar(info?.Name);
            string ubicacion = Limpiar(info?.Address);
            // An empty or all-blank entry falls back to the project's client name, which is also
            // run through Limpiar.
            string propietario = dlg.LeerCadena("Propietario (cliente)").Trim();
            if (propietario.Length == 0) { propietario = Limpiar(info?.ClientName); }

            word.Titulo("Memoria descriptiva");
            word.Subtitulo("Datos del proyecto", 1);
            word.Dato("Proyecto", nombreProyecto);
            word.Dato("Propietario", propietario);
            word.Dato("Ubicación", ubicacion);
            word.Dato("Fecha", DateTime.Now.ToString("dd/MM/yyyy", Es));

            // Empty paragraph used as a spacer before the lot section.
            word.Parrafo("", false);

            // ---- Terreno --------------------------------------------------
            word.Subtitulo("Terreno", 1);
            List<PropertyLine> lineas = new FilteredElementCollector(doc)
                .OfClass(typeof(PropertyLine)).Cast<PropertyLine>().ToList();
            double areaTerreno = 0; List<double> longitudes = new List<double>();
            // Solo la línea marcada como Propiedad (no toda la medición del lote)
            PropertyLine terreno = LaminaUbicacionCommand.ElegirTramo(lineas, alertas);
            double area;
            // LeerTramo fills longitudes with the boundary segment lengths and returns the area
            // through out; the two fresh lists are passed and then dropped.
            if (terreno != null
                && LaminaUbicacionCommand.LeerTramo(terreno,
                    new List<XYZ>(), longitudes, new List<XYZ>(), out area))
            {
                areaTerreno = area;
                word.Dato("Área de terreno", areaTerreno.ToString("N2", Es) + " m²");
                // The perimeter is the sum of the segment lengths; segments are numbered from 1,
                // e.g. "1=12.50 m; 2=8.00 m".
                word.Dato("Perímetro", longitudes.Sum().ToString("N2", Es) + " m");
                word.Parrafo("Partidas: " + string.Join("; ",
                    longitudes.Select((L, i) => string.Format("{0}={1:N2} m", i + 1, L.ToString("N2", Es)))) + ".", false);
                word.Dato("Forma/distancias", Completar);
            }
            else
            {
                word.Dato("Área de terreno", "No se definió la línea Propiedad.");
                word.Dato("Forma y distancias", Completar);
            }

            // ---- Pisos y techo (CuadroAreas) ------------------------------
            string[] partidas = dlg.LeerCadena("Partidas de terreno").Split(',')
                .Select(X => X.Trim()).Where(X => X.Length > 0).ToArray();
            LaminaUbicacionCommand.LayoutData infoIndep = LaminaUbicacionCommand.CalcularEnvolvente(
                doc, true, partidas, new string[0], alertas);

            // Levels without area are left out, and the rest are sorted bottom to top.
            List<LaminaUbicacionCommand.LevelArea> niveles = infoIndep.Niveles
                .Where(N => N.Area > 0).OrderBy(N => N.Nivel.ProjectElevation).ToList();
            // Rooms with zero area or no location are excluded; this same list feeds the counts,
            // every room table and the final summary.
            List<Room> areas = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>()
                .Where(R => R.Area > 0 && R.Location != null).ToList();

            word.Subtitulo("Resumen de ambientes", 1);
            // Counts distinct levels that hold rooms, not every level in the model.
            int pisos = areas.Select(R => R.LevelId).Distinct().Count();
            word.Parrafo(pisos > 0 ? string.Format(CultureInfo.InvariantCulture, "El proyecto cuenta con {0} pisos.", pisos) : "No hay ambientes (Rooms).", false);
            // Groups rooms by level name, with level-less rooms under "(sin nivel)" at elevation
            // 0; groups are ordered by the first room's level elevation.
            foreach (var grupo in areas.GroupBy(R => R.Level?.Name ?? "(sin nivel)").OrderBy(G => G.First().Level?.ProjectElevation ?? 0))
            {
                word.Subtitulo(grupo.Key, 2);
                // Numeric room numbers sort ascending, non-numeric ones go last, and ties sort by
                // ordinal text: "2","10","A" gives 2, 10, A.
                List<IReadOnlyList<string>> ambientes = grupo
                    .OrderBy(R => NumeroOrden(R.Number)).ThenBy(R => R.Number, StringComparer.Ordinal)
                    .Select(R => (IReadOnlyList<string>)new[] { NombreAmbiente(R), FormatoArea(R.Area * Ft * Ft) }).ToList();
                // Sums the internal areas first and converts once.
                ambientes.Add(new[] { "Área total", FormatoArea(grupo.Sum(R => R.Area) * Ft * Ft) });
                word.Tabla(new[] { "Ambiente", "Área (m²)" }, ambientes, true);
            }

            word.Subtitulo("Pisos y techo", 1);
            List<Level> todosNiveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(L => L.ProjectElevation).ToList();
            // Cota ±0.00 del proyecto: se usa para referenciar las cotas en metros.
            Level referencia = todosNiveles.FirstOrDefault(L => L.Name.IndexOf(Titulo, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? LaminaUbicacionCommand.NivelAzotea(doc, todosNiveles, alertas);
            // Elevation goes from feet to meters and area from ft² to m² before the calculation.
            List<NivelArea> input = niveles.Select(N => new NivelArea(N.Nivel.Name, N.Nivel.ProjectElevation * Ft, N.Area * Ft * Ft)).ToList();
            // areaTerreno is 0 when no lot was found.
            ResultadoAreas t = CuadroAreas.Calcular(input, areaTerreno, null, new ParametrosUrbanos(), new DatosProyecto(),
                referencia?.ProjectElevation * Ft);
            if (t.Filas.Count > 0)
            {
                List<IReadOnlyList<string>> tabla = t.Filas.Select(F => (IReadOnlyList<string>)new[] { F.Nombre, FormatoArea(F.Area) }).ToList();
                tabla.Add(new[] { "Área", FormatoArea(t.AreaTechadaTotal) });
                word.Tabla(new[] { "Nivel", "Área total (m²)" }, tabla, true);
                // Free area and coefficient only make sense with a known lot area, so they are
                // skipped without one.
                if (areaTerreno > 0)
                {
                    word.Dato("Área libre (ancho)", t.AreaLibre.ToString("N2", Es) + " m² (" + t.PorcentajeLibre.ToString("N1", Es) + " %)");
                    word.Dato("Coeficiente", t.Coeficiente.ToString("N2", Es));
                }
                word.Nota("Entre retiros el ancho resta los retiros de la colindancia que no da a la vía.");
            }
            else { word.Parrafo("No se encontraron áreas reconocidas de pisos.", false); }
            word.Dato("Techo (cobertura)", " no se consigue del modelo; se deduce de las fotos del terreno (galería).");
            // Height is measured from the level whose Elevation is closest to zero, e.g.
            // CotaMaxima 30 ft above a level at 0 gives 9.14 m.
            if (infoIndep.CotaMaxima.HasValue)
            {
                Level nivelCero = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(L => Math.Abs(L.Elevation)).FirstOrDefault();
                double altoM = (infoIndep.CotaMaxima.Value - (nivelCero?.ProjectElevation ?? 0)) * Ft;
                word.Dato("Altura libre aprox.", altoM.ToString("N2", Es) + " m");
            }

            // ---- Ambientes (opcional, con Numero) --------------
            int seccion = 5;
            if (dlg.LeerSiNo("Incluir ambientes"))
            {
                word.Subtitulo(string.Format("{0}. Áreas por ambiente", seccion++), 1);
                // Only rooms passing TieneDatos are listed; missing finishes show as Completar.
                List<Room> areas2 = areas.Where(R => TieneDatos(R)).ToList();
                if (areas2.Count == 0)
                    word.Parrafo("No hay ambientes al listar.", false);
                else
                {
                    // Rows run by level elevation, then by the same number ordering as the summary
                    // tables.
                    List<IReadOnlyList<string>> filas = areas2
                        .OrderBy(R => R.Level?.ProjectElevation ?? 0).ThenBy(R => NumeroOrden(R.Number)).ThenBy(R => R.Number, StringComparer.Ordinal)
                        .Select(R => (IReadOnlyList<string>)new[]
                        {
                            NombreAmbiente(R) + " (" + R.Level?.Name + ")",
                            Parametro(R, BuiltInParameter.ROOM_FINISH_FLOOR),
                            Parametro(R, BuiltInParameter.ROOM_FINISH_BASE),
                            Parametro(R, BuiltInParameter.ROOM_FINISH_WALL),
                            Parametro(R, BuiltInParameter.ROOM_FINISH_CEILING)
                        }).ToList();
                    word.Tabla(new[] { "Ambiente", "Piso", "Zócalo", "Muros", "Cielo raso" },
                        filas, false);
                }
            }

            // ---- Carpintería -----------------------------------------
            if (dlg.LeerSiNo("Incluir carpintería"))
            {
                word.Subtitulo(string.Format("{0}. Carpintería", seccion++), 1);
                // Doors and windows run through the same loop, and each gets its own subsection.
                foreach ((BuiltInCategory categoria, string rotulo) in new[] { (BuiltInCategory.OST_Doors, "Puertas"), (BuiltInCategory.OST_Windows, "Ventanas") })
                {
                    // Groups instances by type id, keeping one symbol and its instance count per
                    // type. A category with no instances gets no subtitle or table.
                    List<(FamilySymbol, int)> tipos = new FilteredElementCollector(doc)
                        .OfCategory(categoria).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                        .GroupBy(F => F.Symbol.Id)
                        .Select(G => (G.First().Symbol, G.Count())).ToList();
                    if (tipos.Count != 0)
                    {
                        word.Subtitulo(rotulo, 2);
                        List<IReadOnlyList<string>> filas = tipos
                            .OrderBy(T => NombreTipo(T.Item1), StringComparer.Ordinal)
                            .Select(T => FilaCarpinteria(T)).ToList();
                        word.Tabla(new[] { "Tipo", "Marca", "Ancho (m)", "Alto (m)", "Material" },
                            filas, false);
                    }
                }
            }

            word.Subtitulo(string.Format("{0}. Observación", seccion), 1);
            word.Parrafo("Complementar cimentación, estructuras, muros, pisos y materiales", false);
            word.Nota("Borrador: complete los datos marcados como no disponibles antes de usarlo como documento final.");

            string salida = RutaSalida(doc);
            // If the save fails, the command returns the exception message and neither opens the
            // file nor shows the summary.
            try { word.Guardar(salida); }
            catch (Exception ex) { message = "No se pudo guardar: " + ex.Message; return Result.Failed; }
            // Opening is skipped in test mode, and a failed launch is ignored so the command still
            // succeeds.
            if (dlg.LeerSiNo("Abrir al terminar") && !ModoPrueba.Activo) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(salida) { UseShellExecute = true }); } catch { } }

            List<string> resumen = new List<string>();
            // t.AreaTechadaTotal is printed even when the floor table had no rows.
            resumen.Add(string.Format("{0} ambientes · {1} pisos · {2} de área.", areas.Count, pisos, FormatoArea(t.AreaTechadaTotal)) +
                       (areaTerreno > 0 ? " Terreno " + FormatoArea(areaTerreno) : " Terreno sin definir."));
            resumen.Add("Guardado en: " + salida);
            Informe.Mostrar("Memoria descriptiva", "Memoria descriptiva generada", resumen.Concat(alertas));
            return Result.Succeeded;
        }

        /// <summary>
        /// The value returned by CleanProjectInfo becomes Completar when it is null, one character
        /// or shorter, already Completar, or listed in Relleno.
        /// </summary>
        private static string Limpiar(string s)
        {
            string conLinea = ElevacionesCommand.CleanProjectInfo(s);
            return conLinea == null || conLinea.Length <= 1 || conLinea == Completar
                || Relleno.Any(V => string.Equals(V, conLinea, StringComparison.OrdinalIgnoreCase))
                ? Completar : conLinea;
        }

        private static string FormatoArea(double m2) { return m2.ToString("N2", Es) + " m²"; }
        /// <summary>
        /// Parses with the invariant culture and no thousands separator, so "1.5" gives 1.5 while
        /// "1,5" or "A1" give double.MaxValue and sort last.
        /// </summary>
        private static double NumeroOrden(string s)
        {
            double N;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out N)
                ? N : double.MaxValue;
        }

        /// <summary>
        /// Falls back to the element name when the name parameter is absent, and appends the number
        /// when present, e.g. "Sala (101)".
        /// </summary>
        private static string NombreAmbiente(Room r)
        {
            string n = (r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? r.Name).Trim();
            return !string.IsNullOrEmpty(r.Number) ? n + " (" + r.Number + ")" : n;
        }

        /// <summary>
        /// A missing or blank parameter becomes Completar, so gaps are easy to spot in the
        /// document.
        /// </summary>
        private static string Parametro(Room r, BuiltInParameter bip)
        {
            string v = (r.get_Parameter(bip)?.AsString() ?? string.Empty).Trim();
            return v.Length > 0 ? v : Completar;
        }

        private static string NombreTipo(FamilySymbol s)
        {
            string f = (s.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM)?.AsString() ?? string.Empty).Trim();
            return f.Length > 0 ? f : Completar;
        }

        /// <summary>
        /// A blank type mark falls back to the family name plus the type name.
        /// </summary>
        private static string MarcaTipo(FamilySymbol s)
        {
            string v = (s.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString() ?? string.Empty).Trim();
            return v.Length > 0 ? v : s.FamilyName + " " + s.Name;
        }

        /// <summary>
        /// Returns the first listed parameter holding a positive double, in meters with a dot
        /// decimal, e.g. 3 ft gives "0.91 m"; if none qualifies it returns Completar.
        /// </summary>
        private static string Medida(FamilySymbol s, params BuiltInParameter[] bips)
        {
            foreach (BuiltInParameter bip in bips)
            {
                Parameter p = s.get_Parameter(bip);
                if (p != null && p.HasValue && p.StorageType == StorageType.Double && p.AsDouble() > 0)
                {
                    // Conversión revit internal → metros.
                    return (p.AsDouble() * Ft).ToString("N2", CultureInfo.InvariantCulture) + " m";
                }
            }
            return Completar;
        }

        /// <summary>
        /// Saves next to the project file when it exists on disk, otherwise in the user's documents
        /// folder. Invalid file name characters are stripped from the title, and the stamp goes to
        /// the minute, so two runs in the same minute get the same path.
        /// </summary>
        private static string RutaSalida(Document doc)
        {
            string dir = !string.IsNullOrEmpty(doc.PathName) && System.IO.File.Exists(doc.PathName)
                ? System.IO.Path.GetDirectoryName(doc.PathName)
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string baseName = string.Concat(doc.Title.Split(System.IO.Path.GetInvalidFileNameChars()));
            return System.IO.Path.Combine(dir, string.Format("Memoria_descriptiva_{0}_{1:yyyyMMdd_HHmm}.docx", baseName, DateTime.Now));
        }
    }
}
