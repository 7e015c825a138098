/*
 * Reinforces straight retaining walls in a single Revit transaction. After licence and document
 * checks it collects straight-axis walls, either picked by the user or from a test-mode id list. A
 * form gathers bar types and spacings and shows a 3D preview drawn by RebarView3D. Then, for each
 * wall, it creates a four-layer area reinforcement on the wall face, reinforces the support found
 * by BuscarHuesped and can add L-shaped starter bars. The real path and the preview share
 * CentroMuro and CubrimientoHuesped, so both place bars with the same formulas. Errors for one
 * wall go to a report list shown at the end and do not stop the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;
using Messages = Resources.Messages;

namespace MelteLor.Acero
{
    /// <summary>
    /// Arma muros de contención en L: malla de área en el muro, armado del cimiento (losa de
    /// cimentación o cimiento corrido) y, si se pide, varillas de arranque del muro ancladas en
    /// el apoyo.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class MuroContencionCommand : ComandoSeguro
    {

        private const string Titulo = "Acero en muro de contención";

        #region SECCIÓN 1 · Punto de entrada de Revit y contexto del documento
        /// <summary>
        /// Revit entry point; it passes only the application on, and the message reference goes
        /// through so a failure text reaches Revit.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            return Ejecutar(commandData.Application, ref message);
        }

        /// <summary>
        /// Returns Cancelled when the licence gate refuses, when no usable wall is selected or when
        /// the form is dismissed. It returns Failed for a missing or family document, and Succeeded
        /// only if at least one wall mesh or support set was created.
        /// </summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true))
            {
                return Result.Cancelled;
            }
            UIDocument uidoc = app.ActiveUIDocument;
            // The document comes from ModoPrueba rather than from uidoc, and uidoc can be null,
            // which is why the interactive branch below checks it.
            Document doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Messages.ZU();
                return Result.Failed;
            }

            #endregion
            #region SECCIÓN 2 · Selección de muros de contención verticales

            // In test mode the preset ids are resolved with doc.GetElement, and a null list counts
            // as empty; otherwise the user picks from the Walls category. Ids that resolve to null
            // or to non-walls are dropped by OfType<Wall>.
            IList<Element> sel = ModoPrueba.Activo
                ? (ModoPrueba.Seleccion ?? new List<ElementId>()).Select(doc.GetElement).ToList()
                : (uidoc == null ? new List<Element>()
                    : Seleccion.Elementos(uidoc, Messages.bZi(), new[] { BuiltInCategory.OST_Walls }));
            // Solo muros de eje recto: el contorno de diseño son los 4 cantos del muro.
            var muros = sel.OfType<Wall>()
                .Where(w => w.Location is LocationCurve lc && lc.Curve is Line).ToList();
            // Reached when nothing was picked or every picked wall had a curved or non-curve
            // location.
            if (muros.Count == 0)
            {
                Aviso.Mostrar(Messages.Df(), Messages.bZJ());
                return Result.Cancelled;
            }

            #endregion
            #region SECCIÓN 3 · Formulario de diseño y vista previa 3D

            // Each field's label string is also its key: the values are read back later with the
            // same Messages call, so a label and its reads must change together. The initial
            // spacings are 20, 30, 25, 20 and 25, and the embedment starts at 0, which turns
            // starter bars off.
            var form = new Formulario(Messages.Df(),
                string.Format(Messages.bZj(), muros.Count))
            {
                BotonAceptar = Messages.bYH()
            };
            form.Opcion(Messages.bZK(), Messages.bZk(), new[] { Messages.bZL(), Messages.bZl() }, 0, true);
            form.Seccion(Messages.bZM());
            form.Barra(Messages.bZm(), Messages.bZN(), doc, 1.27);
            form.Numero(Messages.bZn(), Messages.aov(), 20.0, Messages.hX());
            form.Barra(Messages.bZO(), Messages.bZo(), doc, 0.95);
            form.Numero(Messages.bZP(), Messages.aov(), 30.0, Messages.hX());
            form.Barra(Messages.bZp(), Messages.bZQ(), doc, 0.95);
            form.Numero(Messages.bZq(), Messages.aov(), 25.0, Messages.hX());
            form.Seccion(Messages.Yk());
            form.Barra(Messages.bZR(), Messages.bZr(), doc, 1.27);
            form.Numero(Messages.bZS(), Messages.aov(), 20.0, Messages.hX());
            form.Barra(Messages.bZs(), Messages.bZT(), doc, 0.95);
            form.Numero(Messages.bZt(), Messages.aov(), 25.0, Messages.hX());
            form.SiNo(Messages.bZU(), Messages.bZu(), true);
            form.Numero(Messages.bZV(), Messages.bZv(), 0.0, Messages.hX());
            // The preview is built only for the first wall and its support, even when several
            // walls are selected; the caption states the wall count and adds a note when no
            // support was found.
            var vista = new RebarView3D(doc, muros[0], BuscarHuesped(doc, muros[0]));
            form.Vista3D(frm => (vista.BuildView(frm), (muros.Count > 1
                ? string.Format(Messages.CHA(), muros.Count) : Messages.bu())
                + Messages.CHa() + (vista.SinZapata ? Messages.CHB() : Messages.bu())),
                Messages.bZW(), null, null);
            // Nothing in the model has been changed yet, so cancelling here leaves the document
            // untouched.
            if (!form.Mostrar(app)) return Result.Cancelled;

            #endregion
            #region SECCIÓN 4 · Lectura y validación de parámetros del diseño

            // Option index 0 swaps which type and spacing pair becomes the first mesh layer and
            // which becomes the third, both here and in the preview.
            bool varilla1EnCara = form.LeerOpcion(Messages.bZK()) == 0;
            RebarBarType tipoN = form.LeerElemento<RebarBarType>(Messages.bZm());
            RebarBarType tipoR = form.LeerElemento<RebarBarType>(Messages.bZO());
            RebarBarType tipoTransv = form.LeerElemento<RebarBarType>(Messages.bZp());
            RebarBarType tipoNZ = form.LeerElemento<RebarBarType>(Messages.bZR());
            RebarBarType tipoRZ = form.LeerElemento<RebarBarType>(Messages.bZs());
            // Any bar type that is not resolved stops the command before the transaction opens.
            if (tipoN == null || tipoR == null || tipoTransv == null || tipoNZ == null || tipoRZ == null)
            {
                Aviso.Mostrar(Messages.Df(), Messages.bYR());
                return Result.Cancelled;
            }
            // The values read through LeerCmEnPies are used directly as Revit internal lengths
            // (feet) in all the geometry below; a zero embedment disables starter bars.
            double sN = form.LeerCmEnPies(Messages.bZn());
            double sR = form.LeerCmEnPies(Messages.bZP());
            double sTransv = form.LeerCmEnPies(Messages.bZq());
            double sZ = form.LeerCmEnPies(Messages.bZS());
            double sZTransv = form.LeerCmEnPies(Messages.bZt());
            double empotMuro = form.LeerCmEnPies(Messages.bZV());

            // muroN counts starter sets, muroMuro counts wall meshes and muroMuroZ counts support
            // sets; only the last two decide success.
            var informe = new List<string>();
            int muroN = 0, muroMuro = 0, muroMuroZ = 0;
            // Losas de cimentación ya armadas por esta herramienta en este lote: varios muros
            // pueden apoyar en la misma losa; sin este registro se armaría dos veces.
            var cimientosYaArmados = new HashSet<ElementId>();

            #endregion
            #region SECCIÓN 5 · Creación de mallas de área y armado del cimiento

            // One transaction covers every wall. Because each wall's work sits in try/catch, the
            // walls that succeeded are still committed when others fail. The SinAvisos
            // preprocessor is attached before Start.
            using (var tx = new Transaction(doc, Messages.bZw()))
            {
                FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new SinAvisos());
                tx.SetFailureHandlingOptions(fho);
                tx.Start();
                foreach (Wall muro in muros)
                {
                    var eje = (Line)((LocationCurve)muro.Location).Curve;
                    BoundingBoxXYZ bb = muro.get_BoundingBox(null);
                    // A wall without a bounding box is skipped with no report line, and its
                    // support is not reinforced either.
                    if (bb == null) continue;
                    double zb = bb.Min.Z, zt = bb.Max.Z;
                    var A0 = new XYZ(eje.GetEndPoint(0).X, eje.GetEndPoint(0).Y, zb);
                    var A1 = new XYZ(eje.GetEndPoint(1).X, eje.GetEndPoint(1).Y, zb);
                    // The wall's common cover is used, or the literal default when the wall has no
                    // cover type.
                    double cubr = CubrimientoHuesped(muro, 0.08202099737532809);
                    // El contorno se recorta el cubrimiento en cada extremo si el muro es lo bastante largo.
                    if (A0.DistanceTo(A1) > 4 * cubr)
                    {
                        // Example: a 10-unit axis with cover 0.1 passes the 0.4 test, so A0 moves
                        // 0.1 toward A1 and A1 moves 0.1 back, leaving 9.8. Walls of 4 covers or
                        // less keep their full length, so the trimmed contour can never invert.
                        var unit = (A1 - A0).Normalize();
                        A0 += unit * cubr;
                        A1 -= unit * cubr;
                    }

                    // 1) Malla de área sobre el muro.
                    try
                    {
                        // A closed rectangle in the vertical plane of the axis, from the box
                        // bottom to the box top. Its edges run bottom, right end, top, left end,
                        // so that each edge starts where the previous one ends.
                        var contorno = new List<Curve>
                        {
                            Line.CreateBound(A0, A1),
                            Line.CreateBound(A1, new XYZ(A1.X, A1.Y, zt)),
                            Line.CreateBound(new XYZ(A1.X, A1.Y, zt), new XYZ(A0.X, A0.Y, zt)),
                            Line.CreateBound(new XYZ(A0.X, A0.Y, zt), A0)
                        };
                        var principal = varilla1EnCara ? (tipoN, sN) : (tipoR, sR);
                        var repartido = varilla1EnCara ? (tipoR, sR) : (tipoN, sN);
                        // The layers are ordered principal, transverse, distribution, transverse;
                        // the single transverse type and spacing serve both the second and the
                        // fourth layer.
                        var capas = new MallaArea.Capas(
                            new MallaArea.Capa(principal.Item1, principal.Item2),
                            new MallaArea.Capa(tipoTransv, sTransv),
                            new MallaArea.Capa(repartido.Item1, repartido.Item2),
                            new MallaArea.Capa(tipoTransv, sTransv));
                        MallaArea.Crear(doc, muro, contorno, XYZ.BasisZ, capas, Messages.Yp());
                        // Counted only when Crear did not throw. If it throws, the size warnings
                        // are skipped, but the support step below still runs.
                        muroMuro++;
                        // FormatOverLimit returns null when the length needs no warning, so only
                        // non-null texts go into the report; the axis length and the box height
                        // are checked separately.
                        string avisoLargo = LengthFormatter.FormatOverLimit(string.Format(Messages.bZX(), muro.Id), eje.Length);
                        if (avisoLargo != null) informe.Add(avisoLargo);
                        string avisoAlto = LengthFormatter.FormatOverLimit(string.Format(Messages.bZx(), muro.Id), zt - zb);
                        if (avisoAlto != null) informe.Add(avisoAlto);
                    }
                    catch (Exception ex)
                    {
                        informe.Add(string.Format(Messages.bZY(), muro.Id, ex.Message));
                    }

                    // 2) Zapata/cimiento corrido bajo el muro (longitudinal) + transversal.
                    Element huesped = BuscarHuesped(doc, muro);
                    if (huesped == null)
                    {
                        informe.Add(string.Format(Messages.bZy(), muro.Id));
                        continue;
                    }
                    try
                    {
                        // Example: walls W1 and W2 both stand on slab S. W1 reinforces S and
                        // records its id, so W2 only reports it. Wall foundations never enter the
                        // set, so each wall's foundation is handled every time.
                        if (huesped is Floor && cimientosYaArmados.Contains(huesped.Id))
                        {
                            informe.Add(string.Format(Messages.bZZ(), muro.Id, huesped.Id));
                        }
                        else if (huesped is Floor
                            && (RebarHostData.GetRebarHostData(huesped)
                                ?.GetAreaReinforcementsInHost().Count ?? 0) > 0)
                        {
                            // Losas con mallas de área ya existentes no se vuelven a armar.
                            informe.Add(string.Format(Messages.bZz(), muro.Id, huesped.Id));
                        }
                        else
                        {
                            // The top-layer checkbox is read from the form on each pass;
                            // ArmarCimiento returns 0 when it created nothing.
                            int n = ArmarCimiento(doc, huesped, eje, tipoNZ, sZ, tipoRZ, sZTransv,
                                form.LeerSiNo(Messages.bZU()), informe);
                            muroMuroZ += n;
                            // The id is recorded only when a mesh was made; if the slab contour
                            // could not be found, a later wall on the same slab tries again.
                            if (huesped is Floor && n > 0) cimientosYaArmados.Add(huesped.Id);
                        }
                        // 3) Varillas de arranque del muro, ancladas en el apoyo.
                        if (empotMuro > 0)
                        {
                            // Starter bars are attempted even when the slab was skipped as already
                            // reinforced, since they need only the support's geometry. An
                            // exception in ArmarCimiento skips them for that wall.
                            muroN += LevantarMuro(doc, huesped, muro, eje, varilla1EnCara, tipoN, sN,
                                tipoNZ, tipoRZ, empotMuro, informe);
                        }
                    }
                    catch (Exception ex)
                    {
                        informe.Add(string.Format(Messages.bzA(), muro.Id, ex.Message));
                    }
                }
                tx.Commit();
            }
            // When the embedment is zero or less, the report notes that no starter bars were made;
            // the closing note is always added.
            if (empotMuro <= 0)
                informe.Add(Messages.bza());
            informe.Add(Messages.bzB());

            #endregion
            #region SECCIÓN 6 · Informe final y códigos de retorno

            // The starter count is added to the summary only when it is positive.
            Informe.Mostrar(Messages.Df(),
                string.Format(Messages.bzb(), muroMuro, muroMuroZ)
                + (muroN > 0 ? string.Format(Messages.bzC(), muroN) : Messages.ge()),
                informe);
            // Starter bars alone do not make the run a success.
            return (muroMuro + muroMuroZ) > 0 ? Result.Succeeded : Result.Failed;

            #endregion
        }

        #region SECCIÓN 7 · Geometría y detalles de armado del muro de contención
        /// <summary>¿El punto está dentro de la proyección en planta de la caja?</summary>
        private static bool Dentro(BoundingBoxXYZ bb, XYZ p)
            => p.X >= bb.Min.X && p.X <= bb.Max.X && p.Y >= bb.Min.Y && p.Y <= bb.Max.Y;

        /// <summary>Cimiento corrido (WallFoundation del muro) o, si no hay, losa de cimentación o
        /// cimentación estructural (Floor con z-máx a ±5 cm del fondo del muro y cuya planta
        /// contiene el punto medio del eje) que sirve de apoyo al muro.</summary>
        private static Element BuscarHuesped(Document doc, Wall muro)
        {
            var eje0 = (Line)((LocationCurve)muro.Location).Curve;
            BoundingBoxXYZ mb = muro.get_BoundingBox(null);
            // Without a wall box there is no base height to compare, so the wall is treated as
            // having no support.
            if (mb == null) return null;
            double zb = mb.Min.Z;
            XYZ medio = (eje0.GetEndPoint(0) + eje0.GetEndPoint(1)) / 2;

            // A wall foundation whose WallId matches wins outright; floors are scanned only when
            // there is none.
            Element cimiento = new FilteredElementCollector(doc).OfClass(typeof(WallFoundation)).Cast<WallFoundation>()
                .FirstOrDefault(f => f.WallId == muro.Id);
            // Example with the wall base at 0: a slab top at 0.1 passes the 0.164 tolerance, but
            // one at 0.2 fails. When several slabs qualify, the collector's first match is used.
            cimiento ??= new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>()
                .Where(f => f.FloorType.IsFoundationSlab
                    || f.Category.Id.Value == (long)BuiltInCategory.OST_StructuralFoundation)
                .FirstOrDefault(f =>
                {
                    BoundingBoxXYZ bb = f.get_BoundingBox(null);
                    return bb != null && Math.Abs(bb.Max.Z - zb) < 0.16404199475065617
                        && Dentro(bb, medio);
                });
            return cimiento;
        }

        /// <summary>Cota del centro del muro a lo largo de <paramref name="ext"/>: punto medio
        /// entre la menor y la mayor proyección de los puntos de sus aristas.</summary>
        private static double CentroMuro(Wall muro, XYZ ext)
        {
            // Every tessellated edge point of the wall's solids is projected onto ext. Example:
            // projections from 10.0 to 11.0 give a center of 10.5, whichever face the location
            // line runs along.
            var valores = SlabSceneBuilder.GetSolids(muro)
                .SelectMany(s => s.Edges.Cast<Edge>().SelectMany(e => e.Tessellate()))
                .Select(p => p.DotProduct(ext)).ToList();
            var eje0 = ((LocationCurve)muro.Location).Curve;
            // With no solids, the projection of the axis start point is used instead.
            return valores.Count > 0 ? (valores.Min() + valores.Max()) / 2
                : eje0.GetEndPoint(0).DotProduct(ext);
        }

        /// <summary>Cubrimiento común del hospedante, o el valor por defecto si no lo tiene.</summary>
        private static double CubrimientoHuesped(Element huesped, double por_defecto)
        {
            // No host data or no common cover type both fall back to por_defecto.
            return RebarHostData.GetRebarHostData(huesped)?.GetCommonCoverType()?.CoverDistance
                ?? por_defecto;
        }

        /// <summary>Armado del cimiento del muro. En losa, malla de área siguiendo su contorno
        /// (la capa superior solo si <paramref name="huecoArriba"/>). En cimiento corrido, por cada
        /// capa un juego de varillas a lo largo del muro y otro a través de él.</summary>
        private static int ArmarCimiento(Document doc, Element host, Line el,
            RebarBarType tipoNZ, double sZ, RebarBarType tipoRZ, double sZTransv, bool huecoArriba,
            List<string> informe)
        {
            // Returns the number of sets created, 1 or 0, which the caller adds to the support
            // count.
            if (host is Floor losa)
            {
                IList<Curve> contorno = MallaArea.ContornoLosa(doc, losa);
                // A slab without an outline contributes nothing and adds no report line.
                if (contorno == null) return 0;
                var unitL = (el.GetEndPoint(1) - el.GetEndPoint(0)).Normalize();
                // The axis direction turned 90 degrees in plan; it is passed as the slab mesh
                // direction, so the first bars run across the wall.
                var perpL = new XYZ(-unitL.Y, unitL.X, 0);
                // Without the top-layer flag, the two top layers get a null bar type and only the
                // two bottom layers carry bars.
                var capasL = new MallaArea.Capas(
                    new MallaArea.Capa(huecoArriba ? tipoNZ : null, sZ),
                    new MallaArea.Capa(huecoArriba ? tipoRZ : null, sZTransv),
                    new MallaArea.Capa(tipoNZ, sZ),
                    new MallaArea.Capa(tipoRZ, sZTransv));
                MallaArea.Crear(doc, losa, contorno, perpL, capasL, Messages.Yp());
                informe.Add(string.Format(Messages.bzc(), losa.Id));
                return 1;
            }

            // The strip-foundation branch works in a frame aligned with the wall: u runs along the
            // axis and n across it, both horizontal.
            BoundingBoxXYZ bb = host.get_BoundingBox(null);
            if (bb == null) return 0;
            var unit = el.GetEndPoint(1) - el.GetEndPoint(0);
            unit = new XYZ(unit.X, unit.Y, 0).Normalize();
            var n = new XYZ(-unit.Y, unit.X, 0);   // perpendicular al muro en planta
            // It rebuilds a model point from its along and across coordinates and a height; this
            // works because unit and n are horizontal unit vectors at right angles.
            XYZ Punto(double a, double b, double z) => unit * a + n * b + new XYZ(0, 0, z);
            double u0 = 0, u1 = 0, n0 = 0, n1 = 0;
            var pts = SlabSceneBuilder.GetSolids(host)
                .SelectMany(s => s.Edges.Cast<Edge>().SelectMany(e => e.Tessellate())).ToList();
            // The fallback box corners use z = 0 because only their projections on the horizontal
            // unit and n vectors are used.
            if (pts.Count == 0) pts = new List<XYZ> { bb.Min, bb.Max,
                new XYZ(bb.Min.X, bb.Max.Y, 0), new XYZ(bb.Max.X, bb.Min.Y, 0) };
            // Example: a footing 20 long and 3 wide gives u1 - u0 = 20 and n1 - n0 = 3.
            u0 = pts.Min(p => p.DotProduct(unit)); u1 = pts.Max(p => p.DotProduct(unit));
            n0 = pts.Min(p => p.DotProduct(n)); n1 = pts.Max(p => p.DotProduct(n));

            double inset = CubrimientoHuesped(host, 0.25);
            // Capa inferior (pegada al fondo) siempre; la superior solo si huecoArriba.
            foreach (bool arriba in huecoArriba ? new[] { false, true } : new[] { false })
            {
                // Example: with the bottom at 0, an inset of 0.25 and a tipoNZ diameter of 0.04,
                // the bottom layer is at z = 0.27. With a tipoRZ diameter of 0.03, zAlt is 0.305,
                // so the two bar sets sit in contact toward the inside of the footing.
                double z = arriba ? bb.Max.Z - inset - tipoNZ.BarModelDiameter / 2 : bb.Min.Z + inset + tipoNZ.BarModelDiameter / 2;
                double zAlt = z + (arriba ? -1 : 1) * (tipoNZ.BarModelDiameter + tipoRZ.BarModelDiameter) / 2;
                // varillas a lo largo del muro
                var r1 = MallaArea.Barras(doc, tipoNZ, host, unit, new List<Curve>
                {
                    Line.CreateBound(Punto(u0 + inset, n0 + inset, z), Punto(u0 + inset, n1 - inset, z))
                });
                r1.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(sZ, u1 - u0 - 2 * inset, true, true, true);
                // The second set is the mirror case: one bar along the wall at the n0 side,
                // repeated across the width n1 - n0 - 2·inset.
                var r2 = MallaArea.Barras(doc, tipoRZ, host, n, new List<Curve>
                {
                    Line.CreateBound(Punto(u0 + inset, n0 + inset, zAlt), Punto(u1 - inset, n0 + inset, zAlt))
                });
                r2.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(sZTransv, n1 - n0 - 2 * inset, true, true, true);
                // Both sets get the same partition text as the meshes.
                foreach (Rebar r in new[] { r1, r2 })
                    r.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM)?.Set(Messages.Yp());
            }
            return 1;
        }

        /// <summary>Varillas de arranque del muro: un juego de barras en L hospedado en el apoyo,
        /// con cola horizontal sobre las mallas del cimiento y tramo vertical hasta la longitud de
        /// empotramiento. Devuelve cuántos juegos se crearon.</summary>
        private static int LevantarMuro(Document doc, Element host, Wall muro, Line el,
            bool varilla1EnCara, RebarBarType tipoN, double sN, RebarBarType tipoNZ,
            RebarBarType tipoRZ, double empot, List<string> informe)
        {
            // One L-shaped set is hosted in the support and repeated along the axis. Its height
            // depends on the support's bottom and the two footing bar diameters, so it stays
            // consistent with the strip layers built above.
            BoundingBoxXYZ bbHost = host.get_BoundingBox(null);
            BoundingBoxXYZ bbWall = muro.get_BoundingBox(null);
            if (bbHost == null || bbWall == null) return 0;
            var unit = el.GetEndPoint(1) - el.GetEndPoint(0);
            unit = new XYZ(unit.X, unit.Y, 0).Normalize();
            XYZ ext = muro.Orientation;           // hacia la cara exterior
            // varilla1EnCara puts the vertical leg on the exterior face (along Orientation);
            // otherwise it goes on the opposite face.
            XYZ nMenos = varilla1EnCara ? ext : -ext;
            double tipTransv = CubrimientoHuesped(host, 0.25);
            double cubr = CubrimientoHuesped(muro, 0.13);

            // The first bar is inset along the axis by the wall cover, the same amount the array
            // length drops at each end.
            var A0c = el.GetEndPoint(0) + unit * cubr;
            var Acent = new XYZ(A0c.X, A0c.Y, 0);
            // It removes the point's ext component and replaces it with the wall center. Example:
            // a projection of 10.2 and a center of 10.5 move the point 0.3 along ext.
            Acent += ext * (CentroMuro(muro, ext) - Acent.DotProduct(ext)); // eje del muro por el centro de caras
            // Example: width 1, cover 0.13 and bar diameter 0.04 put the vertical leg 0.5 - 0.13 -
            // 0.02 = 0.35 from the center.
            var B0 = Acent + nMenos * (muro.Width / 2 - cubr - tipoN.BarModelDiameter / 2);
            // The tail sits above the support's bottom cover and both footing bar diameters, with
            // its own half diameter added, so it rests on the two bottom layers.
            double zBase = bbHost.Min.Z + tipTransv + tipoNZ.BarModelDiameter + tipoRZ.BarModelDiameter
                + tipoN.BarModelDiameter / 2;
            // The top is measured from the wall's base, not from the support, so the embedment is
            // the height above the footing top.
            double zTop = bbWall.Min.Z + empot;
            // Example: a wall width of 1 gives a 1.5 tail, reported below as 45.72 cm; thin walls
            // get at least 0.5.
            double holgura = Math.Max(0.5, muro.Width * 1.5);   // largo de la cola
            // The tail runs from the bend away from the chosen face, under the rest of the wall
            // thickness.
            XYZ pCola = B0 - nMenos * holgura + new XYZ(0, 0, zBase);
            XYZ pCodo = B0 + new XYZ(0, 0, zBase);
            XYZ pPunta = B0 + new XYZ(0, 0, zTop);
            Rebar r = MallaArea.Barras(doc, tipoN, host, unit, new List<Curve>
            {
                Line.CreateBound(pCola, pCodo),
                Line.CreateBound(pCodo, pPunta)
            });
            r.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(sN, el.Length - 2 * cubr, true, true, true);
            r.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM)?.Set(Messages.Yp());
            // The tail length is converted from feet to centimetres for the report.
            informe.Add(string.Format(Messages.bzD(), muro.Id, holgura * 30.48));
            return 1;
        }
        #endregion
        #region SECCIÓN 8 · Vista previa 3D del despiece L en modo prueba
        /// <summary>Vista 3D que dibuja, sin Transaction, lo que armaría la herramienta.</summary>
        private sealed class RebarView3D : SlabSceneBuilder
        {
            private readonly Document _doc;
            private readonly Wall _muro;
            private readonly Element _zapata;
            private readonly Line _eje;
            /// <summary>
            /// _pantalla is the wall rectangle with untrimmed axis ends; _base holds the support
            /// outline segments, and it is empty when there is no support.
            /// </summary>
            private readonly List<(XYZ P0, XYZ P1)> _pantalla, _base;
            private readonly XYZ _u, _ext;
            private readonly double _centro, _zMuro;
            public bool SinZapata => _zapata == null;

            /// <summary>
            /// The scene center and the element list given to the base include the support only
            /// when one exists.
            /// </summary>
            public RebarView3D(Document d, Wall e, Element zapata)
                : base(Centro(e, zapata), zapata == null ? new Element[] { e } : new Element[] { e, zapata })
            {
                _doc = d; _muro = e; _zapata = zapata;
                _eje = (Line)((LocationCurve)e.Location).Curve;
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                // A wall with no box is drawn flat at z = 0.
                double zb = bb?.Min.Z ?? 0, zt = bb?.Max.Z ?? 0;
                _zMuro = zb;
                var A0 = new XYZ(_eje.GetEndPoint(0).X, _eje.GetEndPoint(0).Y, zb);
                var A1 = new XYZ(_eje.GetEndPoint(1).X, _eje.GetEndPoint(1).Y, zb);
                var t0 = new XYZ(A0.X, A0.Y, zt);
                var t1 = new XYZ(A1.X, A1.Y, zt);
                _pantalla = new List<(XYZ, XYZ)> { (A0, A1), (A1, t1), (t1, t0), (t0, A0) };
                _u = (A1 - A0).Normalize();
                _ext = e.Orientation;
                _centro = CentroMuro(e, _ext);
                // A slab uses its reinforcement outline; any other support uses its face edges; a
                // slab with no outline gives an empty list, and the support layers are then
                // skipped.
                _base = zapata is Floor z ? (MallaArea.ContornoLosa(d, z) is { } c
                    ? GetCurveSegments(c) : new List<(XYZ, XYZ)>())
                    : zapata != null ? GetFaceEdgeSegments(zapata)
                    : new List<(XYZ, XYZ)>();
            }

            /// <summary>
            /// Returns the midpoint of the union of the wall box and the support box; with no wall
            /// box, the origin is used.
            /// </summary>
            private static XYZ Centro(Wall d, Element z)
            {
                BoundingBoxXYZ mb = d.get_BoundingBox(null);
                if (mb == null) return XYZ.Zero;
                XYZ mn = mb.Min, mx = mb.Max;
                BoundingBoxXYZ zb = z?.get_BoundingBox(null);
                if (zb != null)
                {
                    mn = new XYZ(Math.Min(mn.X, zb.Min.X), Math.Min(mn.Y, zb.Min.Y), Math.Min(mn.Z, zb.Min.Z));
                    mx = new XYZ(Math.Max(mx.X, zb.Max.X), Math.Max(mx.Y, zb.Max.Y), Math.Max(mx.Z, zb.Max.Z));
                }
                return (mn + mx) / 2;
            }

            /// <summary>
            /// Each call reads the form's current values under the same keys as Ejecutar, so the
            /// preview follows the user's edits before Accept.
            /// </summary>
            public Visor3DEscena BuildView(Formulario d)
            {
                Visor3DEscena escena = BuildScene();
                bool varilla1EnCara = d.LeerOpcion(Messages.bZK()) == 0;
                RebarBarType tipoN = d.LeerElemento<RebarBarType>(Messages.bZm());
                RebarBarType tipoR = d.LeerElemento<RebarBarType>(Messages.bZO());
                RebarBarType tipoTransv = d.LeerElemento<RebarBarType>(Messages.bZp());
                RebarBarType tipoNZ = d.LeerElemento<RebarBarType>(Messages.bZR());
                RebarBarType tipoRZ = d.LeerElemento<RebarBarType>(Messages.bZs());
                double sN = d.LeerCmEnPies(Messages.bZn());
                double sR = d.LeerCmEnPies(Messages.bZP());
                double sTransv = d.LeerCmEnPies(Messages.bZq());
                double sZ = d.LeerCmEnPies(Messages.bZS());
                double sZTransv = d.LeerCmEnPies(Messages.bZt());
                double mitadEspesor = _muro.Width / 2;
                // Cubrimientos del muro: por cara (exterior/interior) y el general de la malla.
                double cubMuro = GetCoverDistance(_doc, _muro, BuiltInParameter.CLEAR_COVER_EXTERIOR);
                double cubMuroInt = GetCoverDistance(_doc, _muro, BuiltInParameter.CLEAR_COVER_INTERIOR);
                double cubMuroOtro = GetCoverDistance(_doc, _muro, BuiltInParameter.CLEAR_COVER_OTHER);
                var capT = varilla1EnCara ? new MallaArea.Capa(tipoN, sN) : new MallaArea.Capa(tipoR, sR);
                var capTRep = varilla1EnCara ? new MallaArea.Capa(tipoR, sR) : new MallaArea.Capa(tipoN, sN);
                var capVert = new MallaArea.Capa(tipoTransv, sTransv);
                // s = +1 draws the first layer toward the exterior with the exterior cover, and s
                // = -1 draws the other layer inward with the interior cover. Example: center 10.5,
                // half width 0.5, cover 0.1 and tC 0.04 give 10.88 and 10.12.
                foreach ((MallaArea.Capa cap, double s, double paso) in new[]
                {
                    (capT, 1.0, cubMuro),
                    (capTRep, -1.0, cubMuroInt)
                })
                {
                    double tC = GetBarDiameter(cap);
                    double tV = GetBarDiameter(capVert);
                    AddRebarLayer(escena, _pantalla, cap, XYZ.BasisZ, _u, _ext * (_centro + s * (mitadEspesor - paso - tC / 2)), cubMuroOtro, Inferior, Visor3DCapa.Barras);
                    // The vertical layer sits one full face-bar diameter plus half its own
                    // diameter further in, behind its face layer.
                    AddRebarLayer(escena, _pantalla, capVert, _u, XYZ.BasisZ, _ext * (_centro + s * (mitadEspesor - paso - tC - tV / 2)), cubMuroOtro, Reparticion, Visor3DCapa.Estribos);
                }
                BoundingBoxXYZ bbZ = _zapata?.get_BoundingBox(null);
                // Without a support box, or with fewer than 3 outline segments, only the wall
                // layers are shown.
                if (bbZ == null || _base.Count < 3) return escena;
                double south = CubrimientoHuesped(_zapata, 0.25);
                // perpendicular al muro en planta, para el armado del cimiento
                var perpZ = new XYZ(-_u.Y, _u.X, 0);
                // A missing footing bar type counts as zero diameter, so the stacking still works.
                double cubAbajoZ = tipoNZ?.BarModelDiameter ?? 0.0, cubAbajoTransvZ = tipoRZ?.BarModelDiameter ?? 0.0;
                // The two bottom layers are stacked: the first at cover plus half its diameter,
                // the second above it by the first diameter plus half its own.
                AddRebarLayer(escena, _base, new MallaArea.Capa(tipoNZ, sZ), perpZ, _u, new XYZ(0, 0, bbZ.Min.Z + south + cubAbajoZ / 2), south, Inferior, Visor3DCapa.Barras);
                AddRebarLayer(escena, _base, new MallaArea.Capa(tipoRZ, sZTransv), _u, perpZ, new XYZ(0, 0, bbZ.Min.Z + south + cubAbajoZ + cubAbajoTransvZ / 2), south, Inferior, Visor3DCapa.Barras);
                if (d.LeerSiNo(Messages.bZU()))
                {
                    // The top layers are mirrored down from the support's top and appear only when
                    // the top-layer checkbox is set.
                    AddRebarLayer(escena, _base, new MallaArea.Capa(tipoNZ, sZ), perpZ, _u, new XYZ(0, 0, bbZ.Max.Z - south - cubAbajoZ / 2), south, Superior, Visor3DCapa.Barras);
                    AddRebarLayer(escena, _base, new MallaArea.Capa(tipoRZ, sZTransv), _u, perpZ, new XYZ(0, 0, bbZ.Max.Z - south - cubAbajoZ - cubAbajoTransvZ / 2), south, Superior, Visor3DCapa.Barras);
                }
                double empot = d.LeerCmEnPies(Messages.bZV());
                // Starter bars are drawn with the same placement as LevantarMuro; sN > 0 also
                // keeps the loop below from running forever.
                if (empot > 0 && tipoN != null && sN > 0)
                {
                    double cubrVista = CubrimientoHuesped(_muro, 0.13);
                    double diam = tipoN.BarModelDiameter;
                    XYZ nMenosVista = varilla1EnCara ? _ext : -_ext;
                    var A0c = _eje.GetEndPoint(0) + _u * cubrVista;
                    var Acent = new XYZ(A0c.X, A0c.Y, 0);
                    Acent += _ext * (_centro - Acent.DotProduct(_ext));
                    var B0 = Acent + nMenosVista * (mitadEspesor - cubrVista - diam / 2);
                    // Sobre las dos capas inferiores del cimiento
                    double zBajo = bbZ.Min.Z + south + cubAbajoZ + cubAbajoTransvZ + diam / 2;
                    double zTop = _zMuro + empot;
                    double holgura = Math.Max(0.5, _muro.Width * 1.5);
                    // The tube radius is 0.8 times the diameter scaled by FeetToMetersFactor, with
                    // a minimum of 0.009.
                    double radio = Math.Max(0.009, diam * FeetToMetersFactor * 0.8);
                    // Example: a length of 10, cover 0.13 and sN 0.656 give positions 0 to 9.184,
                    // so 15 tubes are drawn. The 1e-9 keeps a bar that lands exactly on the end,
                    // and drawing stops once the scene holds 3000 tubes.
                    for (double x = 0; x <= _eje.Length - 2 * cubrVista + 1e-9
                        && escena.Tubos.Count < 3000; x += sN)
                    {
                        XYZ pv = _u * x;
                        escena.Tubos.Add(new Visor3DTubo
                        {
                            Puntos = new[] { ToPoint3D(B0 - nMenosVista * holgura + new XYZ(0, 0, zBajo) + pv),
                                                ToPoint3D(B0 + new XYZ(0, 0, zBajo) + pv),
                                                ToPoint3D(B0 + new XYZ(0, 0, zTop) + pv) },
                            Radio = radio, Color = Superior, Capa = Visor3DCapa.Barras
                        });
                    }
                }
                return escena;
            }
        }
        #endregion
    }
}
