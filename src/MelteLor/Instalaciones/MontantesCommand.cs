/*
 * Draws a riser diagram of the model's distribution boards on a drafting view, with one row per
 * level, a box per board and a labelled line from each board to the board that supplies it. It
 * works in four passes over shared dictionaries. First it picks the boards, then it maps each
 * board to a level (nivelDe) and to its incoming electrical system (sistemaDe). Next it draws the
 * rows and boxes, recording each box position in cajaDe. The feeder pass runs last because it can
 * only connect boards that already have a box. It ends with a report of board and level counts and
 * any incidences.
 */
#pragma warning disable CS8600, CS8601, CS8602, CS8604, CS8625
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Instalaciones
{
    /// <summary>
    /// Levanta el diagrama de montantes: una fila por nivel con sus tableros y el tramo que
    /// une cada tablero con el que lo alimenta, rotulado con la sección, la potencia y la
    /// dimensión del sistema.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class MontantesCommand : ComandoSeguro
    {
        private const string Titulo = "Diagrama de montantes";

        /// <summary>
        /// Returns false both when the board has no MEP model and when the Revit call throws, so
        /// one faulty element cannot stop the board filter.
        /// </summary>
        private static bool TieneSistemasAsignados(FamilyInstance d)
        {
            try
            {
                return d.MEPModel?.GetAssignedElectricalSystems()?.Count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
            => Ejecutar(commandData.Application, ref message);

        public Result Ejecutar(UIApplication app, ref string message)
        {
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;

            Document doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Textos._("HDAAAOwM+FhaSRF0dH8cDTA5NioF3TZtwSm0v5a0YBMXAY2P0mo0r/LlhhwDEbTemx/jd+fEk2uJkhvWJkzeEJhGoXhfI5VbpwidngWopBlH");
                return Result.Failed;
            }

            // Los tableros son los equipos eléctricos con nombre de cuadro o con circuitos
            // asignados; si no hubiera ninguno, se toman todos los equipos.
            List<FamilyInstance> equipos = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();

            // A board qualifies if its panel-name parameter has non-blank text or it feeds at
            // least one assigned electrical system; plain equipment with neither is left out
            // unless nothing qualifies.
            List<FamilyInstance> tableros = equipos.Where(d => !string.IsNullOrWhiteSpace(d.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString()) || TieneSistemasAsignados(d)).ToList();
            if (tableros.Count == 0) tableros = equipos;
            if (tableros.Count == 0)
            {
                Aviso.Mostrar(
                    Textos._("A9QBA6txKfGMJ8Na/ikHy7KrAAfFu4NmFyXfx5vt"),
                    Textos._("DAAAAhgVGDoVBRohFhEHNggPF1D9G/G/02qskAMh"));
                return Result.Succeeded;
            }

            // Cada tablero se asigna a su nivel o, si no lo tiene, al nivel más alto por debajo de él.
            List<Level> niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            Dictionary<ElementId, ElementId> nivelDe = new Dictionary<ElementId, ElementId>();
            foreach (FamilyInstance d in tableros)
            {
                // Uses the element's own LevelId first, then the family level parameter, and only
                // then falls back to elevation.
                Level n = doc.GetElement(d.LevelId) as Level
                          ?? doc.GetElement(d.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId) as Level;
                double z = (d.Location as LocationPoint)?.Point.Z ?? 0;
                // Picks the highest level at or below the board's insertion Z, with a 0.01 ft
                // tolerance. For example, with levels at 0, 4 and 8 and Z = 5, this picks the
                // level at 4. If Z lies below every level, the lowest level is used; a board with
                // no location point is treated as Z = 0.
                n ??= niveles.OrderBy(l => l.ProjectElevation).LastOrDefault(l => l.ProjectElevation <= z + 0.01) ?? niveles.FirstOrDefault();
                if (n != null) nivelDe[d.Id] = n.Id;
            }

            // Sistema que alimenta cada cuadro: el primero que no le está asignado y parte de otro equipo.
            Dictionary<ElementId, ElectricalSystem> sistemaDe = new Dictionary<ElementId, ElectricalSystem>();
            foreach (FamilyInstance d in tableros)
            {
                // Assigned systems are the circuits this board feeds as base equipment. Excluding
                // them leaves only the circuits it sits on as a load.
                HashSet<ElementId> propios = new HashSet<ElementId>((d.MEPModel?.GetAssignedElectricalSystems() ?? new HashSet<ElectricalSystem>()).Select(x => x.Id));
                // Takes the first remaining system whose base equipment is a different element, so
                // a board with several supplies is linked to only one of them.
                ElectricalSystem s = d.MEPModel?.GetElectricalSystems()?.FirstOrDefault(e => !propios.Contains(e.Id) && e.BaseEquipment != null && e.BaseEquipment.Id != d.Id);
                if (s != null) sistemaDe[d.Id] = s;
            }

            // Keeps only levels that received at least one board, in ascending elevation, so empty
            // levels produce no row.
            List<Level> conTableros = niveles.Where(l => tableros.Any(d => nivelDe.TryGetValue(d.Id, out ElementId id) && id == l.Id)).ToList();
            List<string> incidencias = new List<string>();

            using (Transaction t = new Transaction(doc, Textos._("BirLHCYbRR5OOwYESg9VBSwrBkscLXUrdSUBIzoJ")))
            {
                // The failures preprocessor is attached before Start so it covers every failure
                // raised while the lines and texts are created.
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new SinAvisos());
                t.SetFailureHandlingOptions(fho);
                t.Start();

                ViewDrafting vista = TablaDibujo.Vista(doc, Textos._("KBcGHCYbRR5OOwYESg9VBSwrBkscLXUrdSUwBjYRFwEHEQ1h"));
                Dictionary<ElementId, (double x, double y)> cajaDe = new Dictionary<ElementId, (double, double)>();

                double pasoVertical = 60;
                // The diagram width fits the busiest level: the largest board count on any level
                // times the 60-unit box pitch, plus 40. For example, three boards on one level
                // give 3·60 + 40 = 220.
                double anchoN = Math.Max(1, conTableros.Max(l => tableros.Count(d => nivelDe.TryGetValue(d.Id, out ElementId id) && id == l.Id))) * pasoVertical + 40;
                // Rows are 34 units apart from y = 0 upwards, so the title sits 10 units above the
                // last row. With three levels, the rows are at 0, 34 and 68 and the title is at
                // 112.
                double y = conTableros.Count * 34 + 10;
                TablaDibujo.Texto(doc, vista, Textos._("AACP/gEhARQ6LSQAHiITBThg7GBdHWddkQ1gqVhS"), anchoN / 2, y, 3.5, true, true);

                for (int r = 0; r < conTableros.Count; r++)
                {
                    Level n = conTableros[r];
                    double yn = r * 34;
                    TablaDibujo.Linea(doc, vista, -45, yn, anchoN, yn);
                    TablaDibujo.Texto(doc, vista, n.Name, -44, yn + 3, 2.2, true, false);

                    int i = 0;
                    // Boards on a level are placed left to right in order of their display label,
                    // so the layout does not depend on element order.
                    foreach (FamilyInstance d in tableros.Where(d => nivelDe.TryGetValue(d.Id, out ElementId id) && id == n.Id).OrderBy(d => GetDisplayLabel(d)))
                    {
                        // Each box is 34 wide and 12 high, starts 6 above the row line, and sits
                        // at x = 20, 80, 140 and so on. cajaDe stores its horizontal centre and
                        // its bottom edge, which the feeder pass relies on.
                        double x = 20 + i++ * pasoVertical;
                        double yc = yn + 6;
                        TablaDibujo.Linea(doc, vista, x, yc, x + 34, yc);
                        TablaDibujo.Linea(doc, vista, x, yc + 12, x + 34, yc + 12);
                        TablaDibujo.Linea(doc, vista, x, yc, x, yc + 12);
                        TablaDibujo.Linea(doc, vista, x + 34, yc, x + 34, yc + 12);
                        TablaDibujo.Texto(doc, vista, GetDisplayLabel(d), x + 17, yc + 6, 2.5, true, true);
                        cajaDe[d.Id] = (x + 17, yc);
                    }
                }

                // Cada tramo une el cuadro que alimenta con el alimentado; en el mismo nivel, en horizontal.
                int sinOrigen = 0;
                foreach (FamilyInstance d in tableros)
                {
                    // Boards that got no box, because they could not be given a level, are skipped
                    // without being counted.
                    if (!cajaDe.TryGetValue(d.Id, out (double x, double y) b)) continue;
                    // Counts boards with no supply system, or whose supplying board has no box, as
                    // having no origin. This includes the top-most board of the installation.
                    if (!sistemaDe.TryGetValue(d.Id, out ElectricalSystem s) || s.BaseEquipment == null || !cajaDe.TryGetValue(s.BaseEquipment.Id, out (double x, double y) a))
                    {
                        sinOrigen++;
                        continue;
                    }
                    // bus is the vertical run's x, 8 units left of the fed box's centre. yb is the
                    // top edge of the source box, and yb2 is the bottom edge of the fed box.
                    double bus = b.x - 8;
                    double yb = a.y + 12;
                    double yb2 = b.y;
                    // Boxes on the same row share the same stored bottom y. Their feeder is a
                    // single line at mid-height, from the source box's right edge to the fed box's
                    // left edge.
                    if (Math.Abs(a.y - b.y) < 1e-6)
                    {
                        TablaDibujo.Linea(doc, vista, a.x + 17, a.y + 6, b.x - 17, b.y + 6);
                    }
                    else
                    {
                        // Entre niveles distintos, el trazo sale del cuadro de origen y llega
                        // al alimentado por una vertical a su izquierda.
                        bool bajando = a.y < b.y;
                        // When the source row is lower (a.y < b.y), the line leaves the top of the
                        // source box and ends at the bottom of the fed box. Otherwise it leaves
                        // the bottom of the source box and ends at the top of the fed box. In both
                        // cases a 3-unit stub runs to the bus level first.
                        double yA = bajando ? yb : a.y;
                        double yB = bajando ? yb2 : yb2 + 12;
                        TablaDibujo.Linea(doc, vista, a.x, yA, a.x, yA + (bajando ? 3 : -3));
                        TablaDibujo.Linea(doc, vista, a.x, yA + (bajando ? 3 : -3), bus, yA + (bajando ? 3 : -3));
                        TablaDibujo.Linea(doc, vista, bus, yA + (bajando ? 3 : -3), bus, yB);
                    }

                    // An empty or missing wire size is replaced by a fixed placeholder text, and
                    // the same placeholder is used for a zero load or a zero diameter.
                    string sec = s.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM)?.AsString();
                    string sec2 = sec != null && sec.Length > 0 ? sec : Textos._("BzYGGx4aBQ==");
                    double poteSis = s.get_Parameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD)?.AsDouble() ?? 0;
                    // The conduit diameter is read in Revit's internal feet and multiplied by
                    // 0.3048 to give metres before formatting.
                    double diam = (s.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble() ?? 0) * 0.3048;
                    // The label is placed 2 units right of the bus, 4 units above the midpoint
                    // between the two box bottoms.
                    TablaDibujo.Texto(doc, vista, sec2 + Textos._("FR4JFDIa") + (poteSis > 0 ? poteSis.ToString(Textos._("Bz8/FSdDSYA=")) + Textos._("IBcZGyo=") : Textos._("BzYGGx4aBQ==")) + Textos._("FR4JFDIa") + (diam > 0 ? diam.ToString(Textos._("DRcdFwCKJQ==")) + Textos._("REU7fRtV") : Textos._("BzYGGx4aBQ==")), bus + 2, (b.y + a.y) / 2 + 4, 1.8, false, false);
                }

                if (sinOrigen > 0) incidencias.Add(string.Format(Textos._("VFRTWTNFDBwZR14hXiJBABoBDgceUwl6"), sinOrigen));
                t.Commit();
            }

            // This fixed note is always added, even when there are no other incidences.
            incidencias.Add(Textos._("D1xdAj5FDxsVAxZKICMyLx88SkckCiZXWD8SblVRZioXHVdYAuM2FVUT4uLluN3mmtXz5tWk44mbtuj6Fxtf"));
            Informe.Mostrar(Textos._("A9QBA6txKfGMJ8Na/ikHy7KrAAfFu4NmFyXfx5vt"),
                            string.Format(Textos._("VFRTWShTSBAfCBUaR15NR00eAxwZHw0bF1NdUF9swtPVsE0MFBFNQRQDBQ1MEBZGEA=="), tableros.Count, conTableros.Count),
                            incidencias);
            return Result.Succeeded;
        }

        /// <summary>
        /// Falls back to the element name when the panel name is null or empty. The same label is
        /// used both for sorting boards within a row and for the box text.
        /// </summary>
        internal static string GetDisplayLabel(FamilyInstance d)
        {
            string nombre = d.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString();
            return string.IsNullOrEmpty(nombre) ? d.Name : nombre;
        }
    }
}
