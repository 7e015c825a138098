/*
 * Measures a straight beam against a section frame and builds its formwork as Revit walls and
 * floors. MeasureBeamSlope produces the axis slope and the bottom and top heights measured
 * relative to that slope. The other methods take these as inputs: FindFreeEndSegments samples
 * neighbours beside each end face, CreateFaceWall caps those segments, CreateSideWall builds the
 * slanted side layers, and the two floor methods lay the bottom slab. Positions are given in frame
 * terms: a coordinate t along frame.Axis from frame.Origin, and a signed lateral offset along
 * frame.Perp, with SemiAncho as half the beam width. Lengths are in Revit internal feet, and every
 * creation method changes the document, so it must run inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Encofrado
{
    [Transaction(TransactionMode.Manual)]
    public class EncofradoVigasCommand : ComandoSeguro
    {
        private const string Titulo = "Encofrado de vigas (lateral y fondo)";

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
            IList<Element> vigas;
            try
            {
                vigas = MelteLor.Comun.Seleccion.Elementos(uIDocument, Titulo, new BuiltInCategory[] { BuiltInCategory.OST_StructuralFraming });
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            if (vigas.Count == 0)
            {
                return Result.Cancelled;
            }
            FormworkTools.ApplyFormworkTypes(document);
            MelteLor.Comun.Formulario formulario = new MelteLor.Comun.Formulario(Titulo, "Laterales, tapas y fondo de las vigas seleccionadas.");
            formulario.BotonAceptar = Resources.Messages.CreateButton();
            formulario.Nivel(Resources.Messages.LevelField(), Resources.Messages.LevelLabel(), document, false, null);
            formulario.Tipo<WallType>(Resources.Messages.WallTypeField(), Resources.Messages.WallTypeLabel(), document, FormworkTools.MakeWallTypeExistsPredicate(document), FormworkTools.TipoVigasLados);
            formulario.Tipo<FloorType>(FormworkTools.TipoVigasFondo, "Tipo del fondo", document, FormworkTools.MakeFloorTypeExistsPredicate(document), FormworkTools.TipoVigasFondo);
            if (!formulario.Mostrar(commandData.Application))
            {
                return Result.Cancelled;
            }
            Level level = formulario.LeerNivel(Resources.Messages.LevelField());
            WallType wallType = formulario.LeerTipo<WallType>(Resources.Messages.WallTypeField());
            FloorType floorType = formulario.LeerTipo<FloorType>(FormworkTools.TipoVigasFondo);
            if (level == null || wallType == null || floorType == null)
            {
                MelteLor.Comun.Informe.Mostrar(Titulo, Resources.Messages.LevelOrTypeMissing(), null);
                return Result.Cancelled;
            }
            List<string> informe = new List<string>();
            int creados = Generar(document, vigas, level, wallType, floorType, informe);
            MelteLor.Comun.Informe.Mostrar(Titulo, FormworkTools.BuildNoteText(creados.ToString() + " elementos de encofrado en " + vigas.Count.ToString() + " vigas", creados, informe), informe);
            return Result.Succeeded;
        }

        /// <summary>
        /// En una transacción: por viga, fondo del ancho de la viga y laterales que bajan el
        /// espesor del fondo (el perímetro queda restado al fondo), y tapas en los tramos libres
        /// de sus extremos. Devuelve cuántos elementos creó.
        /// </summary>
        public static int Generar(Document doc, IList<Element> vigas, Level level, WallType wallType, FloorType floorType, List<string> informe)
        {
            int creados = 0;
            Options options = FormworkTools.CreateGeometryOptions();
            double espesor = wallType.Width;
            using (Transaction transaction = new Transaction(doc, Titulo))
            {
                transaction.Start();
                FormworkTools.SuppressWarnings(transaction);
                foreach (Element beam in vigas)
                {
                    if (FormworkTools.TryNumberPreviousElement(doc, beam, espesor, informe, wallType.Id, floorType.Id))
                        continue;
                    try
                    {
                        WallSectionBuilder.BeamSectionFrame? frame = WallSectionBuilder.BeamSectionFrame.DeViga(beam, options);
                        if (frame == null)
                        {
                            informe.Add(Resources.Messages.ElementPrefix() + beam.Id.Value.ToString() + Resources.Messages.NoSolidsSuffix());
                            continue;
                        }
                        MeasureBeamSlope(beam, frame, options, out double slope, out double zBottom, out double zTop);
                        Floor fondo = slope != 0.0
                            ? CreateSlopedBottomFloor(doc, frame, frame.TMin, frame.TMax, 0.0, slope, zBottom, floorType, level, 0.0)
                            : CreateBottomFloor(doc, frame, frame.TMin, frame.TMax, 0.0, floorType, level, zBottom - FormworkTools.GetElevation(level));
                        creados += fondo != null ? 1 : 0;
                        foreach (double side in new double[] { -1.0, 1.0 })
                        {
                            CreateSideWall(doc, frame, frame.TMin, frame.TMax, side, espesor, slope, zBottom - espesor, zTop, wallType, level, 0.0);
                            creados++;
                        }
                        foreach ((PlanarFace face, double from, double to) in FindFreeEndSegments(doc, beam, frame, options, slope, zBottom, zTop))
                        {
                            creados += CreateFaceWall(doc, face, frame, from, to, espesor, wallType, level, -espesor) != null ? 1 : 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        informe.Add(Resources.Messages.ElementPrefix() + beam.Id.Value.ToString() + Resources.Messages.ErrorSeparator() + ex.Message);
                    }
                }
                transaction.Commit();
            }
            return creados;
        }

        // ---------- Datos de la viga ----------

        // pendiente del eje y cotas inferior/superior medidas respecto a esa pendiente
        private static bool MeasureBeamSlope(Element beam, WallSectionBuilder.BeamSectionFrame frame, Options options, out double slope, out double zBottom, out double zTop)
        {
            // The out values are set before any early return, so a caller that gets false still
            // reads slope 0 and the frame's own heights.
            slope = 0;
            zBottom = frame.ZBottom;
            zTop = frame.ZTop;
            LocationCurve locationCurve = beam.Location as LocationCurve;
            if (locationCurve == null || !(locationCurve.Curve is Line))
                return false;
            XYZ startPoint = locationCurve.Curve.GetEndPoint(0);
            XYZ endPoint = locationCurve.Curve.GetEndPoint(1);
            // Takes whichever endpoint is farther from the frame origin, so the rise spans the
            // full run of the beam whichever way the location line was drawn.
            XYZ farEnd = ((startPoint.DistanceTo(frame.Origin) < endPoint.DistanceTo(frame.Origin)) ? endPoint : startPoint);
            double rise = farEnd.Z - frame.Origin.Z;
            // 5 mm de desnivel, 2 mm de longitud
            if (Math.Abs(rise) < 0.016404199475065617 || frame.Length < 0.006561679790026247)
                return false;
            // Rise per unit of frame length; for example, 1 ft of rise over a frame length of 20
            // ft gives 0.05.
            slope = rise / frame.Length;
            double minZ = double.MaxValue;
            double maxZ = double.MinValue;

            foreach (Solid solid in FormworkTools.GetSolids(beam, options))
            {
                foreach (global::Autodesk.Revit.DB.Edge edge in solid.Edges)
                {
                    XYZ[] ends = new XYZ[2]
                    {
                        edge.AsCurve().GetEndPoint(0),
                        edge.AsCurve().GetEndPoint(1)
                    };
                    foreach (XYZ point in ends)
                    {
                        // Removes the sloped rise at each point's axial position, so heights are
                        // measured against a sloped line through the origin. With slope 0.05, a
                        // point 10 ft along the axis at Z 2.5 counts as 2.0, so a uniformly sloped
                        // beam yields constant bottom and top values.
                        double z = point.Z - slope * (point - frame.Origin).DotProduct(frame.Axis);
                        if (z < minZ)
                            minZ = z;
                        if (z > maxZ)
                            maxZ = z;
                    }
                }
            }
            // On this exit, slope already holds the computed value while zBottom and zTop still
            // hold the frame values.
            if (maxZ - minZ < 0.006561679790026247)
                return false;
            zBottom = minZ;
            zTop = maxZ;
            return true;
        }

        // ---------- Tapas: tramos libres de las caras extremas ----------

        // para cada extremo de la viga, la cara extrema y los tramos transversales
        // que no tocan otros elementos
        private static List<ValueTuple<PlanarFace, double, double>> FindFreeEndSegments(
            Document doc,
            Element beam,
            WallSectionBuilder.BeamSectionFrame frame,
            Options options,
            double slope,
            double zBottom,
            double zTop)
        {
            // Each tuple holds the end face and a lateral from/to pair, centred on the beam axis.
            List<ValueTuple<PlanarFace, double, double>> retorno = new List<ValueTuple<PlanarFace, double, double>>();
            BoundingBoxXYZ boundingBoxXYZ = beam.get_BoundingBox(null);
            // A beam without a bounding box yields an empty list rather than an error.
            if (boundingBoxXYZ == null)
                return retorno;
            // vecinos en 300 mm alrededor de la viga
            List<Solid> solidos = FormworkTools.CollectSolidsInBox(doc, boundingBoxXYZ, 0.9842519685039369, new ElementId[1] { beam.Id }, options, false);
            // 10 mm fuera de la cara extrema
            double margin = 0.03280839895013123;
            double height = zTop - zBottom;
            // Side -1 is the end at frame.TMin and side +1 is the end at frame.TMax.
            double[] sides = new double[2] { -1.0, 1.0 };
            for (int sideIndex = 0; sideIndex < sides.Length; sideIndex++)
            {
                double side = sides[sideIndex];
                PlanarFace endFace = null;
                double maxArea = 0.0;
                foreach (Solid solid in FormworkTools.GetSolids(beam, options))
                {
                    foreach (object face in solid.Faces)
                    {
                        PlanarFace planarFace = face as PlanarFace;
                        // Keeps the largest planar face whose normal points along the axis toward
                        // this end (dot product above 0.7); an end with no such face is skipped.
                        if (planarFace != null && (planarFace.FaceNormal.DotProduct(frame.Axis) * side > 0.7) && planarFace.Area > maxArea)
                        {
                            endFace = planarFace;
                            maxArea = planarFace.Area;
                        }
                    }
                }
                if (endFace == null)
                    continue;
                // The sampling station lies just outside the beam's end, so the probe lines cross
                // only neighbouring solids, since the beam itself is excluded from the collected
                // solids.
                double station = ((side < 0.0) ? (frame.TMin - margin) : (frame.TMax + margin));
                // zBottom is relative to the sloped axis, so adding slope times the station gives
                // the absolute bottom height at that station.
                double baseZ = zBottom + slope * station;
                // The probe starts on the -SemiAncho edge and runs the full width along Perp.
                XYZ origin = frame.Origin + frame.Axis.Multiply(station) - frame.Perp.Multiply(frame.SemiAncho);

                // muestreo a 1/4, 1/2 y 3/4 de la altura; tramos comunes de al menos 50 mm
                List<List<ValueTuple<double, double>>> samples = new double[3] { 0.25, 0.5, 0.75 }
                    .Select((double u) => FormworkTools.GetIntersectionIntervals(
                        new XYZ(origin.X, origin.Y, baseZ + height * u),
                        frame.Perp,
                        2.0 * frame.SemiAncho,
                        solidos))
                    .ToList();
                // Probe distances start at the -SemiAncho edge, so subtracting SemiAncho centres
                // them: with SemiAncho 0.5, an interval (0, 0.5) becomes (-0.5, 0).
                foreach (ValueTuple<double, double> interval in FormworkTools.FindFreeIntervals(samples, 2.0 * frame.SemiAncho, 0.16404199475065617))
                {
                    retorno.Add(new ValueTuple<PlanarFace, double, double>(
                        endFace,
                        (interval.Item1 - frame.SemiAncho),
                        (interval.Item2 - frame.SemiAncho)));
                }
            }
            return retorno;
        }

        // ---------- Capa: muro en cara extrema ----------

        // muro sobre una cara — devuelve el muro creado
        private static Wall CreateFaceWall(
            Document doc,
            PlanarFace face,
            WallSectionBuilder.BeamSectionFrame frame,
            double segmentStart,
            double segmentEnd,
            double thickness,
            WallType wallType,
            Level level,
            double baseExtension)
        {
            XYZ faceNormal = face.FaceNormal;

            XYZ horizontal = new XYZ(faceNormal.X, faceNormal.Y, 0.0);
            // A face with a vertical normal has no horizontal direction to orient a wall, so no
            // wall is made.
            if (horizontal.GetLength() < 1E-06)
                return null;
            XYZ nh = horizontal.Normalize();
            // Tessellated boundary points of the face provide its height range and its bottom
            // band.
            List<XYZ> nuevo = face.GetEdgesAsCurveLoops().SelectMany((CurveLoop cl) => cl).SelectMany((Curve c) => c.Tessellate()).ToList();
            double zMin = nuevo.Min((XYZ p) => p.Z);
            double z = nuevo.Max((XYZ p) => p.Z);
            if (z - zMin < 0.06561679790026247)
                return null;
            XYZ perp = new XYZ(0.0 - nh.Y, nh.X, 0.0);
            // Only points within the 2 mm band above the face's lowest point are used to place the
            // wall line.
            List<XYZ> ptos = nuevo.Where((XYZ p) => p.Z < zMin + 0.006561679790026247).ToList();

            // los tramos que llegan al borde se prolongan el espesor de la capa
            double margin = 0.03280839895013123;
            // A segment reaching within 10 mm of a beam side is stretched past it by the layer
            // thickness. With SemiAncho 0.5 and thickness 0.06, a start of -0.48 becomes -0.56.
            double from = ((segmentStart <= 0.0 - frame.SemiAncho + margin) ? (0.0 - frame.SemiAncho - thickness) : segmentStart);
            double to = ((segmentEnd >= frame.SemiAncho - margin) ? (frame.SemiAncho + thickness) : segmentEnd);
            // Lateral offsets are projected onto the wall's own horizontal direction, and min/max
            // makes the result independent of which way perp points.
            double wallStart = Math.Min(AlongWall(from), AlongWall(to));
            double wallEnd = Math.Max(AlongWall(from), AlongWall(to));
            if (wallEnd - wallStart < 0.06561679790026247)
                return null;
            double zNivel = FormworkTools.GetElevation(level);
            double baseZ = zMin + baseExtension;

            // inclinación de la cara (por debajo de medio grado se trata como vertical)
            double slant = Math.Asin(Math.Min(1.0, Math.Abs(faceNormal.Z)));
            if (slant < 0.008726646259971648)
                slant = 0.0;

            // The wall line sits at level elevation, so for a slanted face it is shifted by the
            // lean accumulated between the level and the wall base, with the sign set by whether
            // the face looks up or down.
            double shift = (baseZ - zNivel) * Math.Tan(slant) * ((faceNormal.Z < 0.0) ? 1 : (-1));
            // Average distance of the bottom points along the normal, plus half the thickness, so
            // the layer's centre lies half a thickness outside the face.
            double dist = ptos.Select((XYZ p) => p.DotProduct(nh)).Average() + thickness / 2.0 - shift;
            // The line direction reverses with the sign of the normal's Z, and this sets which way
            // Revit orients the created wall.
            Line geometryCurve = ((faceNormal.Z < 0.0) ? Line.CreateBound(PointOnWallLine(wallStart), PointOnWallLine(wallEnd)) : Line.CreateBound(PointOnWallLine(wallEnd), PointOnWallLine(wallStart)));
            // The height runs from the base up to the face's top, and the base offset is measured
            // from the level.
            Wall wall = Wall.Create(doc, geometryCurve, wallType.Id, level.Id, z - baseZ, baseZ - zNivel, false, false);
            try
            {
                // A failure to disallow joins is swallowed and the wall is still returned.
                WallUtils.DisallowWallJoinAtEnd(wall, 0);
                WallUtils.DisallowWallJoinAtEnd(wall, 1);
            }
            catch (Exception)
            {
            }
            if (slant > 0.0)
            {
                wall.CrossSection = WallCrossSection.SingleSlanted;
                wall.get_Parameter(BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL)?.Set(slant);
            }
            return wall;

            // Lateral offset in the frame, converted to a position along the wall line.
            double AlongWall(double lateral) => (frame.Origin + frame.Perp.Multiply(lateral)).DotProduct(perp);

            XYZ PointOnWallLine(double t) => new XYZ(
                nh.X * dist + perp.X * t,
                nh.Y * dist + perp.Y * t,
                zNivel);
        }

        // ---------- Capa: lateral con perfil inclinado ----------

        private static Wall CreateSideWall(Document doc, WallSectionBuilder.BeamSectionFrame frame, double start, double end, double side, double espesor, double slope, double bottomZ, double topZ, WallType wallType, Level level, double baseOffset)
        {
            // Outward normal of the chosen side; side is expected to be +1 or -1.
            XYZ normal = frame.Perp.Multiply(side);
            // The four corners form an elevation parallelogram whose bottom and top edges rise
            // with the slope between the start and end stations.
            XYZ p0 = ProfilePoint(start, bottomZ + slope * start);
            XYZ p1 = ProfilePoint(end, bottomZ + slope * end);
            XYZ p = ProfilePoint(end, topZ + slope * end);
            XYZ p2 = ProfilePoint(start, topZ + slope * start);
            List<Curve> profile = new List<Curve>
            {
                Line.CreateBound(p0, p1),
                Line.CreateBound(p1, p),
                Line.CreateBound(p, p2),
                Line.CreateBound(p2, p0)
            };
            Wall wall = Wall.Create(doc, profile, wallType.Id, level.Id, false, normal);
            try
            {
                WallUtils.DisallowWallJoinAtEnd(wall, 0);
                WallUtils.DisallowWallJoinAtEnd(wall, 1);
            }
            catch (Exception)
            {
            }
            // Regeneration makes the bounding box reflect the new wall before it is measured.
            doc.Regenerate();
            double val = Math.Min(p0.Z, p1.Z);
            BoundingBoxXYZ boundingBoxXYZ = wall.get_BoundingBox(null);
            Parameter parameter = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
            if (boundingBoxXYZ != null && parameter != null && !parameter.IsReadOnly)
            {
                // Moves the wall so its lowest point matches the lower profile corner plus
                // baseOffset. For example, a profile bottom of 10.0 and a box minimum of 9.8 add
                // 0.2 to the current offset.
                parameter.Set(parameter.AsDouble() + (val - boundingBoxXYZ.Min.Z) + baseOffset);
            }
            return wall;

            // punto del perfil en el plano medio de la capa, a una coordenada del eje y altura dadas
            XYZ ProfilePoint(double t, double z)
            {
                // Pushed out SemiAncho plus half the thickness, so the layer's inner face touches
                // the beam side.
                XYZ point = frame.Origin + frame.Axis.Multiply(t) + normal.Multiply(frame.SemiAncho + espesor / 2.0);
                return new XYZ(point.X, point.Y, z);
            }
        }

        // ---------- Capa: losa de fondo ----------

        private static Floor CreateSlopedBottomFloor(Document doc, WallSectionBuilder.BeamSectionFrame frame, double start, double end, double extraWidth, double slope, double bottomZ, FloorType floorType, Level level, double offset)
        {
            // extraWidth is added on both sides of the axis.
            double halfWidth = frame.SemiAncho + extraWidth;
            double levelZ = FormworkTools.GetElevation(level);
            // The rectangle is drawn flat at level elevation; the slope comes from the reference
            // line passed to Floor.Create.
            XYZ[] corners = new XYZ[4]
            {
                PlanPoint(start, halfWidth),
                PlanPoint(end, halfWidth),
                PlanPoint(end, 0.0 - halfWidth),
                PlanPoint(start, 0.0 - halfWidth)
            };
            CurveLoop curveLoop = new CurveLoop();
            for (int n = 0; n < 4; n++)
            {
                curveLoop.Append(Line.CreateBound(corners[n], corners[(n + 1) % 4]));
            }
            // With zero slope, the end station is treated as the low end.
            double low = ((slope > 0.0) ? start : end);
            double high = ((slope > 0.0) ? end : start);
            Line referenceLine = Line.CreateBound(PlanPoint(low, 0.0), PlanPoint(high, 0.0));

            // la flecha de pendiente va del extremo bajo al alto
            Floor floor = Floor.Create(doc, new List<CurveLoop> { curveLoop }, floorType.Id, level.Id, false, referenceLine, Math.Abs(slope));
            Parameter parameter = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            if (parameter != null && !parameter.IsReadOnly)
            {
                // The height is the absolute bottom at the low station, taken relative to the
                // level, plus offset. With bottomZ 10, slope 0.05 and low 0, it becomes 10 -
                // levelZ + offset.
                parameter.Set(offset + (bottomZ + slope * low - levelZ));
            }
            return floor;

            // punto del croquis de fondo — coordenada del eje y desplazamiento lateral signado
            XYZ PlanPoint(double t, double lateral)
            {
                XYZ point = frame.Origin + frame.Axis.Multiply(t) + (frame.Perp.Multiply(lateral));
                return new XYZ(point.X, point.Y, levelZ);
            }
        }

        /// <summary>
        /// Flat variant: the same rectangle, with no slope arrow.
        /// </summary>
        private static Floor CreateBottomFloor(Document doc, WallSectionBuilder.BeamSectionFrame frame, double start, double end, double extraWidth, FloorType floorType, Level level, double offset)
        {
            double halfWidth = frame.SemiAncho + extraWidth;
            double levelZ = FormworkTools.GetElevation(level);
            XYZ startPoint = frame.Origin + frame.Axis.Multiply(start);
            XYZ endPoint = frame.Origin + frame.Axis.Multiply(end);
            XYZ[] corners = new XYZ[4]
            {
                startPoint + frame.Perp.Multiply(halfWidth),
                endPoint + frame.Perp.Multiply(halfWidth),
                endPoint + frame.Perp.Multiply(-halfWidth),
                startPoint + frame.Perp.Multiply(-halfWidth)
            };
            CurveLoop curveLoop = new CurveLoop();
            for (int i = 0; i < 4; i++)
            {
                Line line = FormworkTools.CreateHorizontalLine(doc, corners[i], corners[(i + 1) % 4], levelZ);
                // If any edge cannot be made, the method returns null before a floor is created.
                if (line == null)
                    return null;
                curveLoop.Append(line);
            }
            Floor floor = Floor.Create(doc, new List<CurveLoop> { curveLoop }, floorType.Id, level.Id);
            Parameter parameter = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            if (parameter != null && !parameter.IsReadOnly)
            {
                // offset is used directly as the height above the level; unlike the sloped
                // variant, the beam's bottom height is not added here.
                parameter.Set(offset);
            }
            return floor;
        }
    }
}
