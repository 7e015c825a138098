/*
 * Builds section views and a sheet that presents them, and removes earlier section views by name.
 * CreateSection makes one cropped section from a point, a height range and a horizontal view
 * direction. ChooseScale picks the first standard scale at which every crop box fits the smallest
 * sheet frame. BuildSheet reuses or creates the sheet, clears it, draws frames, places up to two
 * sections in Recuadros order with numbered labels, then adds notes and the title block. Sheet
 * drawing positions are in millimetres and are multiplied by Mm before being given to Revit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Geometry;
using MelteLor.Comun;
using MelteLor.Ubicacion;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Messages = Resources.Messages;

namespace MelteLor.Documentacion
{
    [Transaction(TransactionMode.Manual)]
    public class CortesCommand : ComandoSeguro
    {
        const string Titulo = "Cortes";
        const string Prefijo = "PB Corte ";
        const string NombreLamina = "CORTES";
        internal const string ClaveLamina = "Cortes";

        const string EstiloTerreno = "MelteLor - Línea de terreno";

        /// <summary>
        /// Drawing frames as (left, bottom, right, top) in sheet millimetres. The upper frame is
        /// first, so the first section goes on top and the section count per sheet is capped at
        /// this length.
        /// </summary>
        static readonly (double X0, double Y0, double X1, double Y1)[] Recuadros =
        {
            (18, 316, 612, 566),
            (18,  44, 612, 288)
        };

        /// <summary>
        /// W and H are the sheet extents and Xc the x of the divider between the drawing area and
        /// the side column, all in the same millimetres as Recuadros.
        /// </summary>
        const double Mm = 0.0032808398950131233, W = 841.0, H = 594.0, Mg = 10.0, Xc = 620.0, Metro = 3.280839895013123;

        protected override Result Ejecutar(ExternalCommandData cmd, ref string message, ElementSet els) =>
            Ejecutar(cmd.Application, ref message);

        /// <summary>
        /// Two sections through the middle of the building, one along the dominant wall direction
        /// and one across it, from 1.25 m below ground to above the top level, then a shared scale
        /// and, reused or new, the sheet that presents them. Returns Cancelled when the gate
        /// refuses or a prerequisite is missing, Failed outside a project or when no section could
        /// be made, and Succeeded after commit.
        /// </summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;
            Document doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument) { message = Messages.ZU(); return Result.Failed; }

            var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
            var tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.Section);
            if (niveles.Count == 0 || tipo == null) { Aviso.Mostrar(Titulo, Messages.aL()); return Result.Cancelled; }
            // The ground is the level nearest zero, as in ElevacionesCommand.
            double zSuelo = niveles.OrderBy(l => Math.Abs(l.Elevation)).First().ProjectElevation;
            var cajas = ElevacionesCommand.CajasDelEdificio(doc, zSuelo);
            if (cajas.Count == 0) { Aviso.Mostrar(Titulo, Messages.bAB()); return Result.Cancelled; }

            // Extents of the box corners in the frame of the dominant wall direction.
            double angulo = ElevacionesCommand.DominantWallAngle(doc);
            XYZ uX = new XYZ(Math.Cos(angulo), Math.Sin(angulo), 0), vY = new XYZ(-Math.Sin(angulo), Math.Cos(angulo), 0);
            var vertices = cajas.SelectMany(ElevacionesCommand.BoxCorners).ToList();
            double minU = vertices.Min(p => p.DotProduct(uX)), maxU = vertices.Max(p => p.DotProduct(uX));
            double minV = vertices.Min(p => p.DotProduct(vY)), maxV = vertices.Max(p => p.DotProduct(vY));
            double zTope = Math.Max(vertices.Max(p => p.Z), niveles.Last().ProjectElevation);
            XYZ centro = uX * ((minU + maxU) / 2) + vY * ((minV + maxV) / 2);

            var avisos = new List<string>();
            var vistas = new List<(ViewSection s, string d)>();
            ViewSheet hoja = null;
            using (var t = new Transaction(doc, Titulo))
            {
                var fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new SinAvisos());
                t.SetFailureHandlingOptions(fho);
                t.Start();
                PruneSectionViews(doc);
                // The section along uX looks along vY and spans the U extent; the other crosses it.
                foreach (var (normal, semi, fondo, letra) in new[]
                {
                    (vY, (maxU - minU) / 2 + Metro, (maxV - minV) / 2 + Metro, "A"),
                    (uX, (maxV - minV) / 2 + Metro, (maxU - minU) / 2 + Metro, "B"),
                })
                {
                    var s = CreateSection(doc, tipo, centro, zSuelo - 1.25 * Metro, zTope, normal, semi, fondo);
                    if (s == null) { avisos.Add(Messages.Bzs()); continue; }
                    s.Name = ElevacionesCommand.UniqueViewName(doc, Messages.Byo() + letra);
                    vistas.Add((s, "CORTE " + letra + "-" + letra));
                }
                if (vistas.Count == 0) { t.RollBack(); Aviso.Mostrar(Titulo, Messages.Bzs()); return Result.Failed; }
                int escala = ChooseScale(vistas.Select(v => v.s).ToList(), 0);
                foreach (var (s, _) in vistas) s.Scale = escala;
                doc.Regenerate();
                hoja = BuildSheet(doc, vistas, 1, avisos, out _);
                t.Commit();
            }
            if (!ModoPrueba.Activo)
            {
                try { app.ActiveUIDocument.ActiveView = hoja; } catch (Exception) { }
                if (avisos.Count > 0) Informe.Mostrar(Titulo, hoja?.SheetNumber ?? "", avisos);
            }
            return Result.Succeeded;
        }

        static void PruneSectionViews(Document doc)
        {
            // Templates are excluded, and the name prefix is matched ordinally, so case and
            // culture do not widen the match.
            var vistas = new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<ViewSection>()
                .Where(s => !s.IsTemplate && s.Name.StartsWith(Messages.Byo(), StringComparison.Ordinal));
            var cajas = vistas.Select(s => s.Id).ToList();
            ViewPruner.PruneCopies(doc, cajas, null);
        }

        static ViewSection CreateSection(Document doc, ViewFamilyType tipo, XYZ punto, double zBase, double zTope, XYZ normal, double semiAncho, double profundidad)
        {
            try
            {
                var transform = Transform.Identity;
                transform.Origin = new XYZ(punto.X, punto.Y, zBase);

                // The view looks along normal with BasisY up, and BasisX = Z × normal completes a
                // right-handed frame; normal must be horizontal and unit length or the basis is
                // degenerate.
                transform.BasisZ = normal;
                transform.BasisY = XYZ.BasisZ;
                transform.BasisX = XYZ.BasisZ.CrossProduct(normal);

                var caja = new BoundingBoxXYZ
                {
                    Transform = transform,
                    Min = new XYZ(-semiAncho, -4.101049868766403, 0),
                    Max = new XYZ(semiAncho, zTope - zBase + (2 * Metro), profundidad)
                };

                var vista = ViewSection.CreateSection(doc, tipo.Id, caja);
                // The template is detached first so the crop settings applied next are not
                // governed by it.
                if (vista.ViewTemplateId != ElementId.InvalidElementId) vista.ViewTemplateId = ElementId.InvalidElementId;
                vista.CropBoxActive = true;
                vista.CropBoxVisible = false;
                vista.get_Parameter((BuiltInParameter)(-1005123))?.Set(2);
                return vista;
            }
            catch (Exception) { return null; }
        }

        static int ChooseScale(List<ViewSection> vistas, int escala)
        {
            // A positive scale is returned unchanged; zero or negative triggers the search.
            if (escala > 0) return escala;
            int[] c = { 25, 50, 75, 100, 125, 150, 200, 250, 300, 400, 500 };
            // The limits come from the smallest frame, 594 wide and 244 tall. A crop 120 ft wide
            // and 20 ft tall fails at 25 and 50 (2.4 > 1.95 ft) but fits at 75 (1.6 wide, 0.27
            // tall). An empty list fits at 25.
            double minW = Recuadros.Min(r => r.X1 - r.X0), minH = Recuadros.Min(r => r.Y1 - r.Y0);
            foreach (var cand in c)
                if (vistas.All(s => (s.CropBox.Max.X - s.CropBox.Min.X) / cand <= minW * Mm
                                 && (s.CropBox.Max.Y - s.CropBox.Min.Y) / cand <= minH * Mm)) return cand;
            return c[c.Length - 1];
        }

        static ViewSheet BuildSheet(Document doc,
            List<(ViewSection s, string d)> vistas, int numero, List<string> avisos, out bool creada)
        {
            var v = ElevacionesCommand.GetOrCreateSheet(doc, Messages.aq(), Messages.BZO(), Messages.BZo(), 5, avisos, out creada);
            // Clearing a reused sheet keeps repeated runs from stacking duplicate content.
            LaminaVolumetria.ClearSheetContents(doc, v);

            var l = new LaminaVolumetria.SheetDrawer(doc, v);
            l.DrawRectangle(Mg, Mg, W - Mg, H - Mg);
            l.DrawRectangle(12.0, 12.0, W - 12.0, H - 12.0);
            l.DrawLine(Xc, 12.0, Xc, H - 12.0);
            l.DrawLine(Xc, 120.0, W - 12.0, 120.0);

            string ns = Messages.aqW() + numero.ToString(Messages.Xx(), CultureInfo.GetCultureInfo(Messages.aiR()));

            for (int i = 0; i < vistas.Count && i < Recuadros.Length; i++)
            {
                var (rx0, ry0, rx1, ry1) = Recuadros[i];
                var vp = LaminaVolumetria.PlaceViewport(doc, v, vistas[i].s, new XYZ((rx0 + rx1) / 2.0 * Mm, (ry0 + ry1) / 2.0 * Mm, 0));

                // Fallback label anchor when no viewport outline exists.
                double cw = rx0 + 4, cb = ry0 - Mg;
                var outline = vp?.GetBoxOutline();
                if (outline != null)
                {
                    // The label hugs the viewport's lower left but never leaves the frame. An
                    // outline minimum of (0.1, 1.2) ft in the upper frame gives cw 34.48 and cb
                    // 353.76.
                    cw = Math.Max(rx0, outline.MinimumPoint.X / Mm) + 4;
                    cb = Math.Max(ry0 - Mg, outline.MinimumPoint.Y / Mm - 12.0);
                }
                l.DrawCircle(cw + 5.0, cb, 5.0);
                l.DrawText(cw + 3.2, cb + 2.4, (i + 1).ToString(CultureInfo.InvariantCulture), 4.0, true);
                l.DrawText(cw + 13.0, cb + 5.5, vistas[i].d, 4.5, true);
                l.DrawLine(cw + 13.0, cb - 1.0, cw + 120.0, cb - 1.0);
                l.DrawText(cw + 13.0, cb - 2.5, ns, 2.6, false);
            }

            double cx = 628.0, cy = 570.0;
            l.DrawText(cx, cy, Messages.BZP(), 3.5, true);
            cy -= 9;
            foreach (string ln in new[] { Messages.BZp(), Messages.BZQ(), Messages.BZq(), Messages.BZR(), Messages.BZr(), Messages.BZS() })
            { l.DrawText(cx, cy, ln, 2.5, false); cy -= 5; }

            // Warns when fewer than two sections were given.
            if (vistas.Count < 2) avisos.Add(Messages.BZs());

            string p = ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Name), q = ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Address);

            LaminaVolumetria.DrawTitleBlock(l, Xc, W - 12.0, 12.0, 120.0, p, Messages.BZO(), q,
                Messages.BZT() + numero.ToString(CultureInfo.InvariantCulture), v.SheetNumber);

            return v;
        }

        static void SetCutColor(BuiltInCategory bc, Color rc, ref OverrideContext b)
        {
            try
            {
                // A missing category or any Revit error leaves the view untouched.
                var c = b.doc.Settings.Categories[bc]; if (c == null) return;
                var o = new OverrideGraphicSettings(); o.SetCutForegroundPatternId(b.solido);
                o.SetCutForegroundPatternColor(rc); o.SetCutForegroundPatternVisible(true); o.SetCutLineColor(new Color(0, 0, 0));
                b.TargetView.SetCategoryOverrides(c.Id, o);
            }
            catch (Exception) { }
        }

        struct OverrideContext { public Document doc; public ElementId solido; public View TargetView; }
    }
}
