/*
 * Turns a straight beam instance into a BeamGeometry: axis ends, unit direction, length, section
 * size, section offset from the axis, and cover. Inclined beams are first rotated about their
 * lower end into a level frame, and ToReal keeps the rotation that maps results back. The section
 * is measured in that same frame from solid edge points, with type parameters as the fallback.
 * Cover comes from the rebar host data. IsUsableRebarHost is a separate check that the beam can
 * still receive bars, and it returns the first reason it fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    public static class BeamGeometryReader
    {
        /// <summary>
        /// Tolerance is the length, size or volume below which a value counts as zero.
        /// LevelTolerance is the largest vertical component of the unit direction that is still
        /// treated as level.
        /// </summary>
        private const double Tolerance = 1e-7;
        private const double LevelTolerance = 0.01;

        public static bool TryRead(FamilyInstance beam, double fallbackCoverCm, out BeamGeometry geometry, out string error)
        {
            geometry = null;
            error = string.Empty;

            if (beam == null)
            {
                error = "La viga no existe.";
                return false;
            }

            var curve = beam.Location as LocationCurve;
            if (curve == null)
            {
                error = "La viga no tiene un eje lineal (puede ser una pieza de familia o una viga curva).";
                return false;
            }

            var line = curve.Curve as Line;
            if (line == null)
            {
                error = "Solo se admiten vigas con eje recto.";
                return false;
            }

            XYZ start = line.GetEndPoint(0);
            XYZ end = line.GetEndPoint(1);
            XYZ direction = end - start;
            if (direction.GetLength() < Tolerance)
            {
                error = "No se puede determinar el sentido de la viga porque el eje tiene longitud cero.";
                return false;
            }

            direction = direction.Normalize();
            Transform toReal = null;

            // Level beams keep their model coordinates, and toReal stays null. Beams whose unit
            // direction has a vertical part above 0.7 are rejected.
            if (Math.Abs(direction.Z) > LevelTolerance)
            {
                if (Math.Abs(direction.Z) > 0.7)
                {
                    error = "Solo se admiten vigas inclinadas hasta de 45°; esta es casi ortogonal a una planta y su perfil transversal no se puede supersimplificar.";
                    return false;
                }

                XYZ trueStart = start.Z <= end.Z ? start : end;
                XYZ flattened = new XYZ(direction.X, direction.Y, 0).Normalize();
                XYZ axis = XYZ.BasisZ.CrossProduct(flattened).Normalize();
                double signedAngle = Math.Asin(Math.Abs(direction.Z));
                XYZ trueDirection = (start.Z <= end.Z ? end - start : start - end).Normalize();

                Transform found = null;
                // Both signs are tried because which one turns the plan direction up onto the true
                // slope depends on the axis orientation. Example: direction (0.8, 0, 0.6) gives
                // flattened (1, 0, 0), axis (0, 1, 0) and angle asin 0.6 ≈ 0.6435, and only one of
                // ±0.6435 maps (1, 0, 0) onto (0.8, 0, 0.6).
                foreach (double angle in new[] { signedAngle, -signedAngle })
                {
                    Transform candidate = Transform.CreateRotationAtPoint(axis, angle, trueStart);
                    XYZ rotated = start.Z <= end.Z ? flattened : flattened.Negate();
                    if (candidate.OfVector(rotated).IsAlmostEqualTo(trueDirection, 1e-6))
                    {
                        found = candidate;
                        break;
                    }
                }

                if (found == null)
                {
                    error = "No se pudo normalizar la viga inclinada: la familia tiene un sistema de coordenadas que invalida la rotación.";
                    return false;
                }

                toReal = found;
                // The inverse rotation pivots on the lower end, so that end stays put and the
                // upper end drops to the same height with the length unchanged. Start, End and
                // Direction are therefore level, and ToReal maps them back.
                Transform back = found.Inverse;
                start = back.OfPoint(start);
                end = back.OfPoint(end);
                direction = (end - start).Normalize();
            }

            // The inverse of toReal brings the model geometry into the same level frame as
            // direction. It is null for level beams.
            if (!TryResolveDimensions(beam, direction, toReal?.Inverse, out double width, out double height, out double offsetAcross, out double offsetUp, out string dimensionError))
            {
                error = dimensionError;
                return false;
            }

            geometry = new BeamGeometry
            {
                ElementId = beam.Id,
                Name = DisplayName(beam),
                TypeName = beam.Symbol?.Name ?? "(familia desconocida)",
                Start = start,
                End = end,
                Direction = direction,
                Length = start.DistanceTo(end),
                Width = width,
                Height = height,
                AxisOffsetAcross = offsetAcross,
                AxisOffsetUp = offsetUp,
                Cover = ReadCover(beam, fallbackCoverCm, out bool coverIsUniform),
                CoverIsUniform = coverIsUniform,
                ToReal = toReal
            };
            return true;
        }

        private static bool TryResolveDimensions(FamilyInstance beam, XYZ direction, Transform aPlano, out double width, out double height, out double offsetAcross, out double offsetUp, out string error)
        {
            width = height = offsetAcross = offsetUp = 0;
            error = string.Empty;

            if (TryMeasureFromGeometry(beam, direction, aPlano, out width, out height, out offsetAcross, out offsetUp))
            {
                return true;
            }

            // The type-parameter fallback is reached only when geometry gives no usable section.
            // Width and height must each come from one of the listed names.
            ElementType type = beam.Document.GetElement(beam.GetTypeId()) as ElementType;
            if (type != null &&
                TryParameterLength(type, out width, "b", "Width", "ANCHO_VIGA", "Ancho") &&
                TryParameterLength(type, out height, "h", "Height", "ALTURA_VIGA", "Altura", "Depth"))
            {
                offsetAcross = 0;
                // Without geometry, the section is taken as centred on the axis across it and
                // hanging one full height below it, with its centre half a height down.
                offsetUp = -height / 2;
                return true;
            }

            error = "No se pudo determinar la sección de la viga ni por geometría ni por parámetros de tipo. Rellene los parámetros «Width» y «Height» del tipo de viga.";
            return false;
        }

        /// <summary>
        /// Names are tried in order, and the first Double parameter above Tolerance wins. Its value
        /// is in Revit internal units. A missing, non-numeric or zero parameter falls through to
        /// the next name.
        /// </summary>
        private static bool TryParameterLength(ElementType type, out double value, params string[] names)
        {
            value = 0;
            foreach (string name in names)
            {
                Parameter parameter = type.LookupParameter(name);
                if (parameter != null && parameter.StorageType == StorageType.Double)
                {
                    double candidate = parameter.AsDouble();
                    if (candidate > Tolerance)
                    {
                        value = candidate;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Mide la sección de la viga a partir de los vértices teselados de las aristas de sus sólidos.
        /// </summary>
        private static bool TryMeasureFromGeometry(FamilyInstance beam, XYZ direction, Transform aPlano, out double width, out double height, out double offsetAcross, out double offsetUp)
        {
            width = height = offsetAcross = offsetUp = 0;

            var options = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine
            };

            GeometryElement geometry = beam.get_Geometry(options);
            if (geometry == null)
            {
                return false;
            }

            // Points come from tessellated edges of every solid, including solids inside nested
            // instances. Fewer than four cannot span a section.
            List<XYZ> points = Solids(geometry)
                .SelectMany(solid => solid.Edges.Cast<Edge>())
                .SelectMany(edge => edge.Tessellate())
                .ToList();

            if (points.Count < 4)
            {
                return false;
            }

            // Direction is level here, so the cross product with Z is a non-zero horizontal vector
            // at right angles to the beam.
            XYZ across = XYZ.BasisZ.CrossProduct(direction).Normalize();
            var location = beam.Location as LocationCurve;
            if (location == null)
            {
                return false;
            }

            XYZ origin = location.Curve.GetEndPoint(0);

            if (aPlano != null)
            {
                points = points.Select(aPlano.OfPoint).ToList();
                origin = aPlano.OfPoint(origin);
            }

            // The extents of all points across the beam and vertically, measured from the axis
            // start point, give the bounding section. Example: points from −0.15 to 0.15 across
            // and −0.5 to 0 up give width 0.3, height 0.5, offsetAcross 0 and offsetUp −0.25.
            double minAcross = double.MaxValue, maxAcross = double.MinValue, minUp = double.MaxValue, maxUp = double.MinValue;
            foreach (XYZ point in points)
            {
                XYZ relative = point - origin;
                double complete = relative.DotProduct(across);
                double elevation = relative.DotProduct(XYZ.BasisZ);
                minAcross = Math.Min(minAcross, complete);
                maxAcross = Math.Max(maxAcross, complete);
                minUp = Math.Min(minUp, elevation);
                maxUp = Math.Max(maxUp, elevation);
            }

            width = maxAcross - minAcross;
            height = maxUp - minUp;

            if (width <= Tolerance || height <= Tolerance)
            {
                return false;
            }

            offsetAcross = (minAcross + maxAcross) / 2;
            offsetUp = (minUp + maxUp) / 2;

            // The family's original solids, measured along their own Y and Z, can be larger than
            // the instance solids after cuts or joins. A larger size is adopted only if it exceeds
            // the measured one by more than the coarse margin and is under four times it. Example:
            // measured height 0.4 and original 0.5 make height 0.5 and offsetUp minUp + 0.25,
            // keeping the measured bottom. A larger width leaves offsetAcross unchanged.
            try
            {
                GeometryElement original = beam.GetOriginalGeometry(options);
                if (original != null)
                {
                    List<XYZ> pieces = Solids(original)
                        .SelectMany(solid => solid.Edges.Cast<Edge>())
                        .SelectMany(edge => edge.Tessellate())
                        .ToList();

                    if (pieces.Count >= 4)
                    {
                        double grandes = pieces.Max(point => point.Y) - pieces.Min(point => point.Y);
                        double altas = pieces.Max(point => point.Z) - pieces.Min(point => point.Z);
                        const double coarse = 0.016404199475065617;

                        if (altas > height + coarse && altas < height * 4)
                        {
                            height = altas;
                            offsetUp = minUp + height / 2;
                        }
                        if (grandes > width + coarse && grandes < width * 4)
                        {
                            width = grandes;
                        }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Un modelo sin geometría reutilizable conserva la medida por aristas.
            }

            return true;
        }

        /// <summary>
        /// Recurses through geometry instances and yields only solids with volume above Tolerance,
        /// so empty solids never add edge points.
        /// </summary>
        private static IEnumerable<Solid> Solids(GeometryElement geometry)
        {
            foreach (GeometryObject item in geometry)
            {
                if (item is Solid solid && solid.Volume > Tolerance)
                {
                    yield return solid;
                }
                else if (item is GeometryInstance instance)
                {
                    GeometryElement nested = instance.GetInstanceGeometry();
                    if (nested == null)
                    {
                        continue;
                    }
                    foreach (Solid found in Solids(nested))
                    {
                        yield return found;
                    }
                }
            }
        }

        /// <summary>
        /// An invalid host gives the fallback cover, converted from cm, and is reported as uniform.
        /// A valid host whose faces share no common cover type gives the same fallback but
        /// isUniform false.
        /// </summary>
        private static double ReadCover(FamilyInstance beam, double fallbackCoverCm, out bool isUniform)
        {
            isUniform = true;
            double fallback = Units.CmToFeet(fallbackCoverCm);
            RebarHostData host = RebarHostData.GetRebarHostData(beam);
            if (host == null || !host.IsValidHost())
            {
                return fallback;
            }

            RebarCoverType cover = host.GetCommonCoverType();
            if (cover != null)
            {
                return cover.CoverDistance;
            }

            isUniform = false;
            return fallback;
        }

        private static string DisplayName(FamilyInstance beam)
        {
            return (beam.Symbol?.Name ?? "(familia desconocida)") + "  —  id " + beam.Id.Value.ToString();
        }

        /// <summary>
        /// Checks run in this order, and the reason returned is from the first check that fails.
        /// Passing all of them leaves reason empty.
        /// </summary>
        public static bool IsUsableRebarHost(FamilyInstance beam, out string reason)
        {
            reason = string.Empty;
            if (beam == null)
            {
                reason = "La viga no existe.";
                return false;
            }

            Document document = beam.Document;
            // A beam deleted since selection returns no element from its own document.
            if (document.GetElement(beam.Id) == null)
            {
                reason = "La viga ya no existe; el modelo ha cambiado desde la selección.";
                return false;
            }

            if (document.IsWorkshared)
            {
                // In a workshared model, a beam checked out by another user is refused, and the
                // owner name goes into the reason.
                CheckoutStatus status = WorksharingUtils.GetCheckoutStatus(document, beam.Id, out string owner);
                if (status == CheckoutStatus.OwnedByOtherUser)
                {
                    reason = "La viga la tiene prestada «" + (owner ?? "(desconocido)") + "» en Worksets compartidos; no se le pueden añadir barras.";
                    return false;
                }
            }

            if (beam.GroupId != ElementId.InvalidElementId)
            {
                reason = "La viga está dentro de un grupo; Revit no admite barras en un anfitrión agrupado.";
                return false;
            }

            RebarHostData host = RebarHostData.GetRebarHostData(beam);
            if (host == null || !host.IsValidHost())
            {
                reason = "Revit no reconoce la viga como un anfitrión válido para armaduras.";
                return false;
            }

            return true;
        }
    }
}
