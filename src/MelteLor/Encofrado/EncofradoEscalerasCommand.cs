/*
 * Turns each stair solid into formwork elements, skipping stairs that EsEscaleraValida rejects.
 * ProcesarSolido sorts the solid's planar faces by their normals. Near-vertical faces go to
 * CrearMuroLateral, which builds vertical walls itself and hands sloped faces to
 * CrearMuroInclinado. Downward-facing soffits go to CrearFondo. Every builder writes into one
 * shared BuildContext: new elements, counters and warnings. CorregirBases must run after all walls
 * exist, because it reads the Pendientes list those walls filled and regenerates the document
 * before measuring them.
 */
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Encofrado
{
    [Transaction(TransactionMode.Manual)]
    public class EncofradoEscalerasCommand : ComandoSeguro
    {
        private const string Titulo = "Encofrado de escaleras";
        /// <summary>
        /// Besides its use as a normal tolerance, this value also separates side faces from risers
        /// through |ah|, and picks the upward faces of a new floor.
        /// </summary>
        private const double Tol = 0.01;
        /// <summary>
        /// The same 0.5 is also the cut-off for the alignment cosine ah and for the ratio returned
        /// by MeasureFaceOverlapRatio.
        /// </summary>
        private const double CasiVertical = 0.5; // |normal.Z| por debajo de esto cuenta como vertical

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
            {
                return Result.Cancelled;
            }
            UIDocument uIDocument = FormworkTools.GetActiveUIDocument(commandData, ref message);
            if (uIDocument == null)
            {
                return Result.Failed;
            }
            Document document = uIDocument.Document;
            IList<Element> escaleras;
            try
            {
                escaleras = MelteLor.Comun.Seleccion.Elementos(uIDocument, Titulo, new BuiltInCategory[] { BuiltInCategory.OST_Stairs });
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            if (escaleras.Count == 0)
            {
                return Result.Cancelled;
            }
            FormworkTools.ApplyFormworkTypes(document);
            Formulario formulario = new Formulario(Titulo, "Costados, contrapasos y fondos de las escaleras seleccionadas.");
            formulario.BotonAceptar = Resources.Messages.CreateButton();
            formulario.Nivel(Resources.Messages.LevelField(), Resources.Messages.LevelLabel(), document, false, null);
            formulario.Tipo<WallType>(Resources.Messages.WallTypeField(), Resources.Messages.WallTypeLabel(), document, FormworkTools.MakeWallTypeExistsPredicate(document), FormworkTools.TipoEscaleras);
            formulario.Tipo<FloorType>(FormworkTools.TipoEscalerasFondo, "Tipo del fondo", document, FormworkTools.MakeFloorTypeExistsPredicate(document), FormworkTools.TipoEscalerasFondo);
            if (!formulario.Mostrar(commandData.Application))
            {
                return Result.Cancelled;
            }
            Level nivel = formulario.LeerNivel(Resources.Messages.LevelField());
            WallType tipoMuro = formulario.LeerTipo<WallType>(Resources.Messages.WallTypeField());
            FloorType tipoSuelo = formulario.LeerTipo<FloorType>(FormworkTools.TipoEscalerasFondo);
            if (nivel == null || tipoMuro == null || tipoSuelo == null)
            {
                Informe.Mostrar(Titulo, Resources.Messages.LevelOrTypeMissing(), null);
                return Result.Cancelled;
            }
            List<string> avisos = new List<string>();
            int creados = Generar(document, escaleras, tipoMuro, tipoSuelo, nivel, avisos);
            Informe.Mostrar(Titulo, FormworkTools.BuildNoteText(creados + " elementos de encofrado en " + escaleras.Count + " escaleras", creados, avisos), avisos);
            return Result.Succeeded;
        }

        /// <summary>
        /// En una transacción: procesa cada sólido de las escaleras válidas y corrige al final las
        /// bases de los muros. Devuelve cuántos elementos creó; los avisos van a la lista.
        /// </summary>
        public static int Generar(Document doc, IList<Element> escaleras, WallType tipoMuro, FloorType tipoSuelo, Level nivel, List<string> avisos)
        {
            BuildContext d = new BuildContext(doc, tipoMuro, tipoSuelo, nivel);
            using (Transaction t = new Transaction(doc, Titulo))
            {
                t.Start();
                FormworkTools.SuppressWarnings(t);
                foreach (Element e in escaleras)
                {
                    if (!EsEscaleraValida(doc, e) || FormworkTools.TryNumberPreviousElement(doc, e, d.Esp, avisos, tipoMuro.Id, tipoSuelo.Id))
                    {
                        continue;
                    }
                    foreach (Solid sol in FormworkTools.GetSolids(e, d.Opt))
                    {
                        ProcesarSolido(d, e, sol);
                    }
                }
                CorregirBases(d);
                t.Commit();
            }
            avisos.Add(d.Costados + " costados, " + d.Contrapasos + " contrapasos, " + d.Fondos + " fondos");
            avisos.AddRange(d.Avisos);
            return d.Creados.Count;
        }

        /// <summary>
        /// Non-stair elements always pass. A stair fails as soon as one of its runs has a type
        /// whose model parameter, lowercased, contains the Btz() text.
        /// </summary>
        private static bool EsEscaleraValida(Document d, Element e)
        {
            if (!(e is Stairs st))
            {
                return true;
            }

            foreach (var rid in st.GetStairsRuns())
            {
                var run = d.GetElement(rid);
                if (run == null)
                {
                    continue;
                }

                var tipo = d.GetElement(run.GetTypeId());
                var p = tipo?.get_Parameter(BuiltInParameter.ALL_MODEL_MODEL);
                // A run with no type or no parameter gives an empty string here, so it never
                // causes a rejection.
                var mc = (p == null ? null : p.AsString()) ?? string.Empty;
                if (mc.ToLowerInvariant().Contains(Resources.Messages.Btz()))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Mutable state shared by all builders for one run: the inputs, counters, warnings, walls
        /// awaiting base correction and every element created.
        /// </summary>
        private sealed class BuildContext
        {
            public BuildContext(Document d, WallType t, FloorType f, Level n)
            {
                Doc = d; TipoMuro = t; TipoSuelo = f; Nivel = n;
                // Wall width, used to push walls half a thickness off the stair faces.
                Esp = t.Width;
                Opt = FormworkTools.CreateGeometryOptions();
            }

            public Document Doc { get; }
            public WallType TipoMuro { get; }
            public FloorType TipoSuelo { get; }
            public Level Nivel { get; }
            public double Esp { get; }
            public Options Opt { get; }
            public int Costados { get; set; }
            public int Contrapasos { get; set; }
            public int Fondos { get; set; }
            public List<string> Avisos { get; } = new List<string>();
            /// <summary>
            /// Vertical walls paired with the lowest Z of their source face. CorregirBases later
            /// moves each wall's bottom to that Z.
            /// </summary>
            public List<(Wall muro, double cotaBase)> Pendientes { get; } = new List<(Wall muro, double cotaBase)>();
            public List<Element> Creados { get; } = new List<Element>();
        }

        /// <summary>
        /// Solves n·(P−O)=0 for z, so n.Z must not be zero; callers pass only soffits with n.Z
        /// below −0.5. Example: origin (0,0,1), normal (0.6,0,−0.8), x=2, y=0 gives 1 +
        /// (−1.2)/(−0.8) = 2.5.
        /// </summary>
        private static double CotaEnPlano(PlanarFace ap, double x, double y)
        {
            XYZ o = ap.Origin;
            XYZ n = ap.FaceNormal;
            return o.Z + (-(x - o.X) * n.X - (y - o.Y) * n.Y) / n.Z;
        }

        /// <summary>
        /// The largest sloped soffit sets the reference horizontal direction perp. Each planar face
        /// is then either walled, floored or ignored; faces pointing upward more than 0.5 are never
        /// used.
        /// </summary>
        private static void ProcesarSolido(BuildContext d, Element e, Solid sol)
        {
            XYZ nh = null;
            double areaMax = 0;
            foreach (Face f in sol.Faces)
            {
                // Only faces sloping downward, with −0.99 < n.Z < −0.5, are candidates, so flat
                // undersides are excluded from choosing the direction.
                if (f is PlanarFace pc && pc.FaceNormal.Z > -0.99 && pc.FaceNormal.Z < -CasiVertical)
                {
                    if (f.Area > areaMax)
                    {
                        XYZ h = new XYZ(pc.FaceNormal.X, pc.FaceNormal.Y, 0);
                        if (h.GetLength() > 1e-6)
                        {
                            nh = h.Normalize();
                            areaMax = f.Area;
                        }
                    }
                }
            }
            bool huella = nh != null;
            // With no soffit, ah is measured against the X axis and every near-vertical face is
            // walled.
            XYZ perp = nh ?? XYZ.BasisX;

            // The lowest tessellated point of the solid, used to recognise its flat bottom face.
            double zFondo = double.MaxValue;
            foreach (Edge a in sol.Edges)
            {
                foreach (XYZ p in a.Tessellate())
                {
                    zFondo = System.Math.Min(zFondo, p.Z);
                }
            }

            foreach (Face f in sol.Faces)
            {
                if (!(f is PlanarFace p))
                {
                    continue;
                }
                XYZ n = p.FaceNormal;
                XYZ h = new XYZ(n.X, n.Y, 0);
                // Cosine between the face's horizontal normal and perp; faces with no horizontal
                // component get 0.
                double ah = h.GetLength() > 1e-6 ? h.Normalize().DotProduct(perp) : 0;
                if (System.Math.Abs(n.Z) < CasiVertical)
                {
                    // With a soffit present, a face is skipped only when it both faces along perp
                    // (ah ≥ 0.5) and MeasureFaceOverlapRatio returns at least 0.5.
                    if (!huella || ah < CasiVertical || FormworkTools.MeasureFaceOverlapRatio(d.Doc, p, e.Id, d.Opt) < CasiVertical)
                    {
                        CrearMuroLateral(d, e, p, n, ah);
                    }
                    continue;
                }

                if (n.Z < -CasiVertical)
                {
                    // A face pointing almost straight down that sits within 0.006561679790026247
                    // of the solid's lowest point is its bottom and gets no soffit floor.
                    if (n.Z < -0.999 && p.Origin.Z < zFondo + 0.006561679790026247)
                    {
                        continue;
                    }
                    if (FormworkTools.MeasureFaceOverlapRatio(d.Doc, p, e.Id, d.Opt) >= CasiVertical)
                    {
                        continue;
                    }
                    CrearFondo(d, e, p, n);
                }
            }
        }

        /// <summary>
        /// Builds a single-slanted wall whose location line lies at the level elevation. It returns
        /// false when the face is shorter than 0.06561679790026247 in height or width, or when
        /// creation fails.
        /// </summary>
        private static bool CrearMuroInclinado(BuildContext d, Element e, CurveLoop cl, XYZ n, XYZ nh)
        {
            List<XYZ> pts = cl.SelectMany((Curve c) => c.Tessellate()).ToList();
            double zMin = pts.Min((XYZ p) => p.Z);
            double zMax = pts.Max((XYZ p) => p.Z);
            if (zMax - zMin < 0.06561679790026247)
            {
                return false;
            }

            XYZ perp = new XYZ(-nh.Y, nh.X, 0);
            // Despite the name, these are the points at the face's lowest edge, within
            // 0.006561679790026247 of zMin; their spread along perp gives the wall length u0..u1.
            List<XYZ> arriba = pts.Where((XYZ p) => p.Z < zMin + 0.006561679790026247).ToList();
            double u0 = arriba.Min((XYZ p) => p.DotProduct(perp));
            double u1 = arriba.Max((XYZ p) => p.DotProduct(perp));
            if (u1 - u0 < 0.06561679790026247)
            {
                return false;
            }

            double zNivel = FormworkTools.GetElevation(d.Nivel);
            // asin(|n.Z|) is the face's tilt from vertical. desp moves the bottom edge
            // horizontally down to the level elevation. Example: n.Z=0.3 gives ang≈0.3047 and
            // tan≈0.3145; with zMin−zNivel=2, desp≈0.629.
            double ang = System.Math.Asin(System.Math.Min(1, System.Math.Abs(n.Z)));
            double desp = (zMin - zNivel) * System.Math.Tan(ang) * (n.Z < 0 ? 1 : -1);
            double dist = arriba.Average((XYZ p) => p.DotProduct(nh)) + d.Esp / 2 - desp;

            // The endpoint order flips with the sign of n.Z, which sets which side of the location
            // line the wall faces and so the direction of its slant.
            Line gl = n.Z < 0
                ? Line.CreateBound(new XYZ(nh.X * dist + perp.X * u0, nh.Y * dist + perp.Y * u0, zNivel),
                                   new XYZ(nh.X * dist + perp.X * u1, nh.Y * dist + perp.Y * u1, zNivel))
                : Line.CreateBound(new XYZ(nh.X * dist + perp.X * u1, nh.Y * dist + perp.Y * u1, zNivel),
                                   new XYZ(nh.X * dist + perp.X * u0, nh.Y * dist + perp.Y * u0, zNivel));

            Wall w = null;
            try
            {
                // Height is the face's vertical extent, and the base offset lifts the wall from
                // the level to zMin.
                w = Wall.Create(d.Doc, gl, d.TipoMuro.Id, d.Nivel.Id, zMax - zMin, zMin - zNivel, false, false);
                try
                {
                    WallUtils.DisallowWallJoinAtEnd(w, 0);
                    WallUtils.DisallowWallJoinAtEnd(w, 1);
                }
                catch (Exception) { }
                // The slant is applied only after the wall exists; if anything here throws, the
                // catch below deletes the half-built wall so no unslanted wall is left behind.
                w.CrossSection = WallCrossSection.SingleSlanted;
                w.get_Parameter(BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL)?.Set(ang);
                d.Creados.Add(w);
                return true;
            }
            catch (Exception ex)
            {
                if (w != null && w.IsValidObject)
                {
                    try
                    {
                        d.Doc.Delete(w.Id);
                    }
                    catch (Exception) { }
                }
                d.Avisos.Add(Resources.Messages.Btw() + e.Id.Value + Resources.Messages.BUA() + ex.Message + Resources.Messages.GS());
                return false;
            }
        }

        /// <summary>
        /// Only the outer loop cls[0] is used, so openings in the face are ignored. A face that is
        /// not vertical within Tol goes to CrearMuroInclinado and returns early, without any base
        /// correction.
        /// </summary>
        private static void CrearMuroLateral(BuildContext d, Element e, PlanarFace pc, XYZ n, double ah)
        {
            IList<CurveLoop> cls = pc.GetEdgesAsCurveLoops();
            if (cls.Count == 0)
            {
                return;
            }

            XYZ nh = new XYZ(n.X, n.Y, 0);
            if (nh.GetLength() < 1e-6)
            {
                return;
            }

            nh = nh.Normalize();
            List<Curve> cs = new List<Curve>();
            double lar = 0;
            double? zBase = null;
            // Sums the perimeter and finds the lowest loop vertex, which is the target base height
            // for CorregirBases.
            foreach (Curve c in cls[0])
            {
                lar += c.Length;
                foreach (XYZ p in new[] { c.GetEndPoint(0), c.GetEndPoint(1) })
                {
                    if (!zBase.HasValue || p.Z < zBase.Value)
                    {
                        zBase = p.Z;
                    }
                }
            }

            if (System.Math.Abs(n.Z) < Tol)
            {
                // Moves the profile half a wall width along the face normal, so a wall side rather
                // than its centre lies on the stair face.
                Transform tr = Transform.CreateTranslation(n.Multiply(d.Esp / 2));
                foreach (Curve c in cls[0])
                {
                    cs.Add(c.CreateTransformed(tr));
                }
            }
            else
            {
                // A sloped wall is counted as a side when it runs along perp (|ah| < Tol) and as a
                // riser otherwise, the same rule used for vertical walls below.
                if (CrearMuroInclinado(d, e, cls[0], n, nh) != false)
                {
                    if (System.Math.Abs(ah) < Tol)
                    {
                        d.Costados++;
                        return;
                    }

                    d.Contrapasos++;
                }
                return;
            }

            // Degenerate profiles, with fewer than three curves or a perimeter under 0.05, are
            // dropped without a warning.
            if (cs.Count < 3 || lar < 0.05)
            {
                return;
            }

            Wall muro;
            try
            {
                muro = Wall.Create(d.Doc, cs, d.TipoMuro.Id, d.Nivel.Id, false, nh);
            }
            catch (Exception)
            {
                d.Avisos.Add(Resources.Messages.Btw() + e.Id.Value + Resources.Messages.BUa());
                return;
            }

            // Recorded before joins are changed, because the profile-built wall's base may not
            // land at the profile's lowest Z until the document regenerates.
            if (zBase.HasValue)
            {
                d.Pendientes.Add((muro, zBase.Value));
            }

            d.Creados.Add(muro);
            try
            {
                WallUtils.DisallowWallJoinAtEnd(muro, 0);
                WallUtils.DisallowWallJoinAtEnd(muro, 1);
            }
            catch (Exception) { }
            if (System.Math.Abs(ah) < Tol)
            {
                d.Costados++;
                return;
            }

            d.Contrapasos++;
        }

        /// <summary>
        /// Builds a floor from the soffit's outer loop flattened to its lowest Z. Sloped soffits
        /// get a slope arrow. The height offset is then corrected until the floor's top face meets
        /// the soffit plane.
        /// </summary>
        private static void CrearFondo(BuildContext d, Element e, PlanarFace pc, XYZ n)
        {
            Document doc = d.Doc;
            IList<CurveLoop> cls = pc.GetEdgesAsCurveLoops();
            if (cls.Count == 0)
            {
                return;
            }

            List<XYZ> pts = new List<XYZ>();
            // The last tessellation point of each curve is dropped because the next curve starts
            // there, which avoids duplicate vertices.
            foreach (Curve c in cls[0])
            {
                IList<XYZ> p = c.Tessellate();
                for (int i = 0; i < p.Count - 1; i++)
                {
                    pts.Add(p[i]);
                }
            }

            if (pts.Count < 3)
            {
                return;
            }

            double zlo = pts.Min((XYZ p) => p.Z);
            double zhi = pts.Max((XYZ p) => p.Z);
            CurveLoop cl = new CurveLoop();
            List<XYZ> pp = pts.Select((XYZ p) => new XYZ(p.X, p.Y, zlo)).ToList();
            for (int j = 0; j < pp.Count; j++)
            {
                XYZ a = pp[j];
                XYZ b = pp[(j + 1) % pp.Count];
                // Two coincident consecutive points would make Line.CreateBound throw, so the
                // soffit is abandoned without a floor or a warning.
                if (a.DistanceTo(b) < 1e-7)
                {
                    return;
                }
                cl.Append(Line.CreateBound(a, b));
            }

            List<CurveLoop> cls2 = new List<CurveLoop> { cl };
            Floor suelo;
            try
            {
                if (zhi - zlo < 1e-6)
                {
                    suelo = Floor.Create(doc, cls2, d.TipoSuelo.Id, d.Nivel.Id);
                }
                else
                {
                    // The slope arrow runs along the horizontal normal. tan is horizontal over
                    // vertical normal length, which is the face's slope; for normal (0.6,0,−0.8)
                    // that is 0.75.
                    XYZ arriba = new XYZ(n.X, n.Y, 0).Normalize();
                    double tan = System.Math.Sqrt(n.X * n.X + n.Y * n.Y) / System.Math.Abs(n.Z);
                    XYZ perp = new XYZ(-arriba.Y, arriba.X, 0);
                    List<double> vu = pts.Select((XYZ p) => p.DotProduct(arriba)).ToList();
                    // The arrow is placed on the average perp position of the outline, spanning
                    // its full extent along arriba.
                    double vOff = pts.Sum((XYZ p) => p.DotProduct(perp)) / pts.Count;
                    XYZ a = arriba.Multiply(vu.Min()) + perp.Multiply(vOff) + new XYZ(0, 0, zlo);
                    XYZ b2 = arriba.Multiply(vu.Max()) + perp.Multiply(vOff) + new XYZ(0, 0, zlo);
                    if (a.DistanceTo(b2) < 1e-7)
                    {
                        return;
                    }
                    suelo = Floor.Create(doc, cls2, d.TipoSuelo.Id, d.Nivel.Id, false,
                        Line.CreateBound(a, b2), tan);
                }
            }
            catch (Exception)
            {
                d.Avisos.Add(Resources.Messages.Btw() + e.Id.Value + Resources.Messages.BUB());
                return;
            }

            Parameter p2 = suelo.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            if (p2 != null && !p2.IsReadOnly)
            {
                // First estimate: the floor's reference at the soffit's lowest Z.
                p2.Set(zlo - FormworkTools.GetElevation(d.Nivel));
            }

            // Regeneration is needed so the new floor's solids reflect the offset before its top
            // face is measured.
            doc.Regenerate();
            PlanarFace sup = null;
            foreach (Solid sl in FormworkTools.GetSolids(suelo, d.Opt))
            {
                foreach (Face f in sl.Faces)
                {
                    if (f is PlanarFace pf && pf.FaceNormal.Z > Tol)
                    {
                        if (sup == null || f.Area > sup.Area)
                        {
                            sup = pf;
                        }
                    }
                }
            }

            // Compares the centre of the floor's largest upward face with the soffit plane at the
            // same XY. Example: expected 3.20 and actual 3.05 give err 0.15, and the offset is
            // raised by 0.15; differences up to 0.0032808398950131233 are left alone.
            if (sup != null && p2 != null && !p2.IsReadOnly)
            {
                BoundingBoxUV bb = sup.GetBoundingBox();
                XYZ c = sup.Evaluate(new UV((bb.Min.U + bb.Max.U) / 2, (bb.Min.V + bb.Max.V) / 2));
                double cEsperada = CotaEnPlano(pc, c.X, c.Y);
                double err = cEsperada - c.Z;
                if (System.Math.Abs(err) > 0.0032808398950131233)
                {
                    p2.Set(p2.AsDouble() + err);
                }
            }

            d.Fondos++;
            d.Creados.Add(suelo);
        }

        /// <summary>
        /// Must run after all walls are created. It regenerates first so bounding boxes are
        /// current.
        /// </summary>
        private static void CorregirBases(BuildContext d)
        {
            Document doc = d.Doc;
            doc.Regenerate();
            int err = 0;
            foreach (var t in d.Pendientes)
            {
                Wall w = t.Item1;
                double cotaBase = t.Item2;
                if (!w.IsValidObject)
                {
                    continue;
                }

                BoundingBoxXYZ bb = w.get_BoundingBox(null);
                if (bb == null)
                {
                    continue;
                }

                // Example: cotaBase 1.00 and bb.Min.Z 0.90 give corr 0.10, so the base offset
                // grows by 0.10.
                double corr = cotaBase - bb.Min.Z;
                if (System.Math.Abs(corr) < 0.0032808398950131233)
                {
                    continue;
                }

                Parameter p = w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                if (p == null || p.IsReadOnly)
                {
                    err++;
                    continue;
                }

                p.Set(p.AsDouble() + corr);
            }

            if (err > 0)
            {
                // Walls that could not be adjusted are reported once as a total count rather than
                // per wall.
                d.Avisos.Add(err + Resources.Messages.BUb());
            }
        }
    }
}
