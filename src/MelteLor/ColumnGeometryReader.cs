/*
 * Reads one structural column and builds a ColumnGeometry in a local frame whose X is the
 * instance's X axis flattened to horizontal, whose Z is world up, and whose origin sits at the
 * section centre on the column base. TryRead first checks that the column is vertical. It takes
 * heights from the base and top level parameters, or from the bounding box when those are absent.
 * Plan size comes from type parameters, or from the envelope of the solid edges when those fail,
 * and the frame switches to a world-aligned one centred on the circle when the section reads as
 * round. Cover comes from rebar host data, with a caller-supplied centimetre fallback. For the
 * main column only, it then gathers levels, merged joint zones, the nearest members over and
 * under, and the stacked columns above and below, which are read through the same private TryRead
 * with isMainColumn false so the search stops after one step. All lengths are Revit internal feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// 從 Revit 族實例讀取柱的真實幾何尺寸。
    ///
    ///   1. 局部座標系 = 族實例本身的水平化 X 軸與世界 Z 軸
    ///   2. 平面尺寸優先讀族型態參數，取不到時改由實體幾何邊緣求包絡
    ///   3. 斷面輪廓明確為圓形時視為圓柱，以實際直徑為準
    /// </summary>
    public static class ColumnGeometryReader
    {
        /// <summary>
        /// General length tolerance in feet. It serves as the zero test for sizes, heights, solid
        /// volumes, parameter values and the centroid offset, and as the slack in point-in-plan
        /// checks.
        /// </summary>
        private const double Tolerance = 1e-07;
        /// <summary>
        /// Allowed deviation of BasisZ.Z from 1. A value of 0.99 corresponds to a tilt of about 8.1
        /// degrees, and anything steeper is rejected as slanted.
        /// </summary>
        private const double VerticalTolerance = 0.01;

        // 上下層接續柱判定的高程容許誤差：5cm。
        private static readonly double NeighborGapTolerance
            = Units.CmToFeet(5.0);

        /// <summary>
        /// 以局部座標系回傳形狀：+X → Width 方向，+Y → Depth 方向，+Z → 柱高向。
        /// fallbackCoverCm：柱上讀不到 Rebar Cover 時的備援值(cm)。
        /// </summary>
        public static bool TryRead(
            FamilyInstance column,
            double fallbackCoverCm,
            out ColumnGeometry geometry,
            out string error)
        {
            // The public overload always treats the column as the main column, so neighbour,
            // level, joint and boundary searches run.
            return TryRead(column, fallbackCoverCm, isMainColumn: true,
                out geometry, out error);
        }

        /// <summary>
        /// Shared worker for the main column and for neighbours found by BuildColumnGeometry. When
        /// isMainColumn is false it stops after the column's own size, frame and cover. On every
        /// false return, geometry stays null and error holds a message.
        /// </summary>
        private static bool TryRead(
            FamilyInstance column,
            double fallbackCoverCm,
            bool isMainColumn,
            out ColumnGeometry geometry,
            out string error)
        {
            geometry = null;
            error = string.Empty;

            // A null column fails before any API call, because everything below dereferences it.
            if (column == null)
            {
                error = Resources.Messages.Gh();
                return false;
            }

            Document doc = column.Document;
            Transform transform = column.GetTransform();

            // BasisZ 偏離垂直太多視為傾斜柱，不支援
            if (Math.Abs(transform.BasisZ.Z) < 1.0 - VerticalTolerance)
            {
                // Math.Abs is used, so a column whose BasisZ points straight down also passes this
                // test. The local Z used below is forced to world up regardless.
                error = Resources.Messages.Hu();
                return false;
            }

            // The local X must have a horizontal component. A BasisX that is nearly vertical
            // yields null here and the read fails.
            XYZ horizontalX = GetHorizontalAxis(transform.BasisX);
            if (horizontalX == null)
            {
                error = Resources.Messages.HV();
                return false;
            }

            XYZ columnX = horizontalX;
            XYZ columnZ = XYZ.BasisZ;
            // Z cross X gives a right-handed horizontal Y. For example, X = (1,0,0) gives Y =
            // (0,1,0), and X = (0,1,0) gives Y = (-1,0,0).
            XYZ columnY = columnZ.CrossProduct(columnX).Normalize();

            // ---- 柱高 ----
            if (!TryGetHostedHeight(doc, column,
                    out double baseElevation, out double topElevation, out error))
            {
                // error has already been set by TryGetHostedHeight, so it is passed through
                // unchanged.
                return false;
            }

            // A zero or inverted height range is rejected. This can happen when the top level plus
            // its offset ends up at or below the base.
            if (topElevation - baseElevation < Tolerance)
            {
                error = Resources.Messages.Hv();
                return false;
            }

            // ---- 平面尺寸與局部原點 ----
            // 優先讀族型態參數；參數不可用時改由實體幾何邊緣求平面範圍。
            XYZ localOffset = XYZ.Zero;
            // Type parameters win when both width and depth are usable. Only then is the family
            // origin assumed to be the section centre, and localOffset stays zero.
            if (!TryGetPlanarSize(column, out double width, out double depth))
            {
                // The geometry fallback measures width and depth along the same columnX and
                // columnY that the local frame uses, so the sizes match the frame's axes.
                if (!TryGetConnectorPlanarFrame(column, columnX, columnY,
                        out width, out depth, out XYZ connectorOffset))
                {
                    error = Resources.Messages.HW();
                    return false;
                }

                // connectorOffset is null when the edge envelope is centred on the family origin
                // within Tolerance. In that case the origin is kept as is.
                if (connectorOffset != null)
                {
                    localOffset = connectorOffset;
                }
            }

            // This guards both paths. It also catches a geometry envelope that is positive in one
            // direction only, which can happen with a flat or degenerate solid.
            if (width < Tolerance || depth < Tolerance)
            {
                error = Resources.Messages.Hw();
                return false;
            }

            // 柱軸心 = 族原點加上幾何中心偏移，高程取柱底
            XYZ world = transform.Origin + localOffset;
            // The Z of the origin and offset is discarded, and the frame origin is placed at the
            // computed base elevation.
            XYZ localOrigin = new XYZ(world.X, world.Y, baseElevation);

            Transform localSystem = Transform.Identity;
            localSystem.Origin = localOrigin;
            localSystem.BasisX = columnX;
            localSystem.BasisY = columnY;
            localSystem.BasisZ = columnZ;

            // 若斷面輪廓可讀且明確呈現圓形，圓柱以實際斷面直徑為準。
            bool isCircularFromSection = ColumnSectionOutline.TryReadCircle(column,
                localSystem, out double circleCenterX, out double circleCenterY,
                out double circleRadius);
            // Stays 0 for rectangular columns. Consumers should read Width and Depth in that case.
            double diameter = 0;
            if (isCircularFromSection)
            {
                // The circle centre comes back in the rectangular local frame's X and Y, so it is
                // turned back into a world point before the frame is rebuilt.
                XYZ circleWorld = localOrigin
                    + columnX * circleCenterX
                    + columnY * circleCenterY;
                // A circular column gets world-aligned axes centred on the circle. Rotation has no
                // meaning for a round section. For example, a radius of 0.5 ft gives a diameter of
                // 1.0 and sets Width and Depth both to 1.0.
                localSystem = Transform.Identity;
                localSystem.Origin = new XYZ(circleWorld.X, circleWorld.Y, baseElevation);
                localSystem.BasisX = XYZ.BasisX;
                localSystem.BasisY = XYZ.BasisY;
                localSystem.BasisZ = XYZ.BasisZ;

                diameter = 2.0 * circleRadius;
                width = diameter;
                depth = diameter;
            }

            // ---- Cover ----
            double cover = ReadCoverOrDefault(column, fallbackCoverCm, out bool coverIsUniform);

            // 鄰柱只需本身幾何，不再搜尋上下層與周邊元件
            if (!isMainColumn)
            {
                // Neighbour result: intermediate levels, joints, level marks, boundaries and
                // stacked columns are left at their defaults.
                geometry = new ColumnGeometry
                {
                    ColumnId            = column.Id,
                    ColumnName          = GetColumnName(column),
                    TypeName            = column.Symbol?.Name ?? Resources.Messages.HX(),
                    LocalSystem         = localSystem,
                    Width               = width,
                    Depth               = depth,
                    IsCircular          = isCircularFromSection,
                    Diameter            = diameter,
                    BaseElevation       = baseElevation,
                    TopElevation        = topElevation,
                    Cover               = cover,
                    CoverIsUniform      = coverIsUniform
                };
                return true;
            }

            // Levels strictly between base and top, used only for the main column.
            var intermediates = CollectIntermediateLevelElevations(doc, baseElevation, topElevation);

            // The two searches are independent, and each returns the closest stacked column or
            // null. Passing localSystem after the circular swap means a round column searches from
            // its circle centre.
            var columnAbove = BuildColumnGeometry(column, localSystem, width, depth,
                isCircularFromSection, baseElevation, topElevation, fallbackCoverCm,
                searchAbove: true);
            var columnBelow = BuildColumnGeometry(column, localSystem, width, depth,
                isCircularFromSection, baseElevation, topElevation, fallbackCoverCm,
                searchAbove: false);
            bool continuesAbove = columnAbove != null;

            // The following three queries each rescan the model. They depend only on the
            // elevations and the column's bounding box, not on the frame.
            var joints = CollectJointZones(doc, column, baseElevation, topElevation);
            var levels = CollectLevelMarks(doc, baseElevation, topElevation);
            ReadTopBottomBoundaries(doc, column, baseElevation, topElevation,
                out var topBoundary, out var bottomBoundary);

            geometry = new ColumnGeometry
            {
                ColumnId            = column.Id,
                ColumnName          = GetColumnName(column),
                TypeName            = column.Symbol?.Name ?? Resources.Messages.HX(),
                LocalSystem         = localSystem,
                Width               = width,
                Depth               = depth,
                IsCircular          = isCircularFromSection,
                Diameter            = diameter,
                BaseElevation       = baseElevation,
                TopElevation        = topElevation,
                Cover               = cover,
                CoverIsUniform      = coverIsUniform,
                IntermediateLevelElevations = intermediates,
                Joints              = joints,
                ContinuesAbove      = continuesAbove,
                ColumnAbove         = columnAbove,
                ColumnBelow         = columnBelow,
                Levels              = levels,
                TopBoundary         = topBoundary,
                BottomBoundary      = bottomBoundary
            };
            return true;
        }

        /// <summary>
        /// 水平化局部 X 軸：保留 component 的正負號，只丟掉 Z 分量。
        /// 水平分量過小時回傳 null。
        /// </summary>
        private static XYZ GetHorizontalAxis(XYZ basisX)
        {
            // Only Z is dropped, and the signs of X and Y are kept. For example, (0.6, 0, 0.8)
            // becomes (0.6, 0, 0), which normalises to (1, 0, 0).
            var horizontal = new XYZ(basisX.X, basisX.Y, 0);
            if (horizontal.GetLength() < Tolerance)
            {
                return null;
            }

            return horizontal.Normalize();
        }

        /// <summary>
        /// Returns base and top elevations in feet. It uses the level-based parameters when the
        /// family has both, and the element's bounding box Z range otherwise.
        /// </summary>
        private static bool TryGetHostedHeight(
            Document doc,
            FamilyInstance column,
            out double baseElevation,
            out double topElevation,
            out string error)
        {
            baseElevation = 0;
            topElevation = 0;
            error = string.Empty;

            Parameter baseParam = column.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
            Parameter topParam = column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);

            // Either parameter being absent sends the method down the bounding-box path. That path
            // covers the whole element's extents, not just the structural body.
            if (baseParam == null || topParam == null)
            {
                // 非樓層基準的柱族改用 bounding box 高程
                BoundingBoxXYZ bbox = column.get_BoundingBox(null);
                if (bbox == null)
                {
                    error = Resources.Messages.Hx();
                    return false;
                }

                baseElevation = bbox.Min.Z;
                topElevation = bbox.Max.Z;
                return true;
            }

            // A parameter whose id does not resolve to a Level gives null here and ends in an
            // error rather than the bounding-box fallback.
            var baseLevel = doc.GetElement(baseParam.AsElementId()) as Autodesk.Revit.DB.Level;
            var topLevel = doc.GetElement(topParam.AsElementId()) as Autodesk.Revit.DB.Level;

            if (baseLevel == null || topLevel == null)
            {
                error = Resources.Messages.HY();
                return false;
            }

            // A missing offset parameter counts as 0. For example, a base level at 10.0 ft with an
            // offset of -0.5 gives a base of 9.5 ft.
            double baseOffsetFt = column.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0.0;
            double topOffsetFt = column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0.0;

            baseElevation = baseLevel.Elevation + baseOffsetFt;
            topElevation = topLevel.Elevation + topOffsetFt;

            return true;
        }

        private static List<double> CollectIntermediateLevelElevations(
            Document doc,
            double baseElevation,
            double topElevation)
        {
            // Levels strictly inside the column height with a 0.001 ft margin, so the base and top
            // levels themselves are excluded. For example, a column from 0 to 12 with levels at 0,
            // 4, 8 and 12 yields [4, 8].
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Level))
                .Cast<Autodesk.Revit.DB.Level>()
                .Select(level => level.Elevation)
                .Where(el => el > baseElevation + 0.001 && el < topElevation - 0.001)
                .OrderBy(el => el)
                .ToList();
        }

        private static List<LevelMark> CollectLevelMarks(
            Document doc,
            double baseElevation,
            double topElevation)
        {
            // Same scan as the intermediate elevations, but inclusive at both ends with the same
            // 0.001 ft slack, and it keeps names for labelling.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Level))
                .Cast<Autodesk.Revit.DB.Level>()
                // 保留本柱垂直範圍內所有樓層線，包含柱底與柱頂端點本身
                .Where(l => l.Elevation > baseElevation - 0.001
                         && l.Elevation < topElevation + 0.001)
                .OrderBy(l => l.Elevation)
                .Select(l => new LevelMark(l.Name, l.Elevation))
                .ToList();
        }

        /// <summary>
        /// Finds the member closest above the column's mid-height and the member closest below it.
        /// If none is found, or the column has no bounding box, each side keeps the NotDetected
        /// value at the top or base elevation.
        /// </summary>
        private static void ReadTopBottomBoundaries(
            Document doc,
            FamilyInstance column,
            double baseElevation,
            double topElevation,
            out ColumnBoundary topBoundary,
            out ColumnBoundary bottomBoundary)
        {
            topBoundary = ColumnBoundary.NotDetected(Resources.Messages.Hy(), topElevation);
            bottomBoundary = ColumnBoundary.NotDetected(Resources.Messages.HZ(), baseElevation);

            var bbox = column.get_BoundingBox(null);
            if (bbox == null)
            {
                return;
            }

            // 使用柱平面範圍（內縮 3cm）查找頂部/底部構件，並向上下延伸至 60cm
            double margin = Units.CmToFeet(3.0);
            double range = Units.CmToFeet(60.0);
            // The plan window is the column's bounding box shrunk by 3 cm on each side. It reaches
            // 60 cm below the base and 60 cm above the top.
            var outlineFilter = new Outline(
                new XYZ(bbox.Min.X + margin, bbox.Min.Y + margin, baseElevation - range),
                new XYZ(bbox.Max.X - margin, bbox.Max.Y - margin, topElevation + range));

            var categories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_StructuralFoundation
            };

            var collector = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(categories))
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(outlineFilter)); // loose AABB

            // Mid-height splits candidates into top and bottom groups. A single element can fall
            // into at most one group, because the top group needs Min.Z above midZ and the bottom
            // group needs Max.Z below it.
            double midZ = (baseElevation + topElevation) * 0.5;
            // searchUp tracks the lowest bottom face found so far above midZ, and searchDown the
            // highest top face below it. Their extreme starting values let the first match win.
            var searchUp = double.MaxValue;
            var searchDown = double.MinValue;
            Element bestTop = null, bestBottom = null;
            BoundingBoxXYZ bestTopBBox = null, bestBottopBBox = null;

            foreach (var el in collector)
            {
                // The column's own bounding box spans midZ, so it could not match either test.
                // Skipping it still avoids reading its box.
                if (el.Id == column.Id)
                {
                    continue;
                }

                var ebb = el.get_BoundingBox(null);
                if (ebb == null)
                {
                    continue;
                }

                // 頂部構件：min.Z > mid AND < top + 60cm，取最低者
                if (ebb.Min.Z > midZ && ebb.Min.Z < topElevation + range
                    && ebb.Min.Z < searchUp)
                {
                    searchUp = ebb.Min.Z;
                    bestTop = el;
                    bestTopBBox = ebb;
                }

                // 底部構件：max.Z < mid AND > base - 60cm，取最高者
                if (ebb.Max.Z < midZ && ebb.Max.Z > baseElevation - range
                    && ebb.Max.Z > searchDown)
                {
                    searchDown = ebb.Max.Z;
                    bestBottom = el;
                    bestBottopBBox = ebb;
                }
            }

            // Thickness is the chosen element's bounding box height, and Width is the larger of
            // its plan extents. Both are read from the axis-aligned box, not the member's own
            // axes.
            if (bestTop != null)
            {
                topBoundary = new ColumnBoundary
                {
                    Role      = Resources.Messages.Hy(),
                    ElementId = bestTop.Id,
                    CategoryName = bestTop.Category?.Name ?? Resources.Messages.Hz(),
                    Elevation = searchUp,
                    Thickness = bestTopBBox != null
                        ? (bestTopBBox.Max.Z - bestTopBBox.Min.Z)
                        : 0.0,
                    Width     = bestTopBBox != null
                        ? Math.Max(bestTopBBox.Max.X - bestTopBBox.Min.X,
                                   bestTopBBox.Max.Y - bestTopBBox.Min.Y)
                        : 0.0,
                    IsDetected = true
                };
            }

            // Elevation here is the top face (Max.Z) of the member under the column, while the top
            // boundary records the bottom face (Min.Z) of the member above.
            if (bestBottom != null)
            {
                bottomBoundary = new ColumnBoundary
                {
                    Role      = Resources.Messages.HZ(),
                    ElementId = bestBottom.Id,
                    CategoryName = bestBottom.Category?.Name ?? Resources.Messages.Hz(),
                    Elevation = searchDown,
                    Thickness = bestBottopBBox != null
                        ? (bestBottopBBox.Max.Z - bestBottopBBox.Min.Z)
                        : 0.0,
                    Width     = bestBottopBBox != null
                        ? Math.Max(bestBottopBBox.Max.X - bestBottopBBox.Min.X,
                                   bestBottopBBox.Max.Y - bestBottopBBox.Min.Y)
                        : 0.0,
                    IsDetected = true
                };
            }
        }

        /// <summary>
        /// Returns the nearest stacked column above (searchAbove true) or below, read as a
        /// neighbour, or null when none qualifies.
        /// </summary>
        private static ColumnGeometry BuildColumnGeometry(
            FamilyInstance column,
            Transform localSystem,
            double width,
            double depth,
            bool isCircular,
            double baseElevation,
            double topElevation,
            double fallbackCoverCm,
            bool searchAbove)
        {
            Document doc = column.Document;
            // Above searches around the top elevation, and below searches around the base.
            double searchElevation = searchAbove ? topElevation : baseElevation;
            double localHalfWidth = width * 0.5;
            double localHalfDepth = depth * 0.5;

            // 以本柱平面矩形的四角求 X-Y 包絡，於柱頂（或柱底）上下 5cm 內尋找接續柱
            XYZ[] topCorners =
            {
                localSystem.Origin - localSystem.BasisX * localHalfWidth
                                   - localSystem.BasisY * localHalfDepth,
                localSystem.Origin + localSystem.BasisX * localHalfWidth
                                   - localSystem.BasisY * localHalfDepth,
                localSystem.Origin + localSystem.BasisX * localHalfWidth
                                   + localSystem.BasisY * localHalfDepth,
                localSystem.Origin - localSystem.BasisX * localHalfWidth
                                   + localSystem.BasisY * localHalfDepth
            };

            // The search box is the axis-aligned envelope of the four corners, kept within 5 cm of
            // the search elevation. For a rotated column this box is larger than the column
            // itself, so the plan test below still applies.
            var searchOutline = new Outline(
                new XYZ(topCorners.Min(p => p.X), topCorners.Min(p => p.Y),
                        searchElevation - NeighborGapTolerance),
                new XYZ(topCorners.Max(p => p.X), topCorners.Max(p => p.Y),
                        searchElevation + NeighborGapTolerance));

            var candidates = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(new BoundingBoxIntersectsFilter(searchOutline)) // loose AABB
                .Cast<FamilyInstance>();

            ColumnGeometry bestNeighbor = null;
            double minOffset = double.MaxValue;
            foreach (var neighbor in candidates)
            {
                if (neighbor.Id == column.Id)
                {
                    continue;
                }

                // Candidates that cannot host rebar are skipped before the full read, since they
                // cannot take part in reinforcement layout.
                var h = RebarHostData.GetRebarHostData(neighbor);
                if (h == null || !h.IsValidHost())
                {
                    continue;
                }

                // 鄰柱只讀本身幾何（isMainColumn: false），不再向外搜尋，避免遞迴。
                if (!TryRead(neighbor, fallbackCoverCm,
                        isMainColumn: false,
                        out var nGeo, out _)) continue;

                if (searchAbove)
                {
                    // 上層：鄰居柱底 Z ≈ 本柱柱頂 Z，且鄰居柱頂高於本柱柱頂
                    if (Math.Abs(nGeo.BaseElevation - topElevation) > NeighborGapTolerance
                        || nGeo.TopElevation <= topElevation + NeighborGapTolerance)
                    {
                        continue;
                    }
                }
                else
                {
                    // 下層：鄰居柱頂 Z ≈ 本柱柱底 Z，且鄰居柱底低於本柱柱底
                    if (Math.Abs(nGeo.TopElevation - baseElevation) > NeighborGapTolerance
                        || nGeo.BaseElevation >= baseElevation - NeighborGapTolerance)
                    {
                        continue;
                    }
                }

                // 2D 平面檢查：本柱軸心落在鄰居內，或鄰居柱軸心落在本柱內
                bool xyOverlap =
                    nGeo.ContainsInPlan(localSystem.Origin) ||
                    IsLocalPointInside(localSystem, isCircular, width, depth,
                                       nGeo.LocalSystem.Origin);

                if (!xyOverlap)
                {
                    continue;
                }

                // 追蹤距離最近的鄰居
                double dx = nGeo.LocalSystem.Origin.X - localSystem.Origin.X;
                double dy = nGeo.LocalSystem.Origin.Y - localSystem.Origin.Y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                // A strict less-than keeps the first candidate found when two are equally distant.
                if (d < minOffset)
                {
                    bestNeighbor = nGeo;
                    minOffset = d;
                }
            }

            return bestNeighbor;
        }

        private static bool IsLocalPointInside(
            Transform localSystem,
            bool isCircular,
            double width,
            double depth,
            XYZ point)
        {
            // The point's offset is projected onto the frame's horizontal axes. Z plays no part.
            XYZ offset = point - localSystem.Origin;
            double localX = offset.DotProduct(localSystem.BasisX);
            double localY = offset.DotProduct(localSystem.BasisY);

            if (isCircular)
            {
                // A circle uses width as its diameter and ignores depth. The circular path sets
                // both to the diameter anyway.
                double radius = width * 0.5 + Tolerance;
                return localX * localX + localY * localY <= radius * radius;
            }

            // For example, width 2 and depth 1 put local (0.9, 0.4) inside and (1.1, 0) outside.
            return Math.Abs(localX) <= width * 0.5 + Tolerance
                && Math.Abs(localY) <= depth * 0.5 + Tolerance;
        }

        /// <summary>
        /// 優先用柱族型態上明確提供的尺寸參數。取得不到時，呼叫方會退回
        /// 實體幾何的邊緣包絡。
        /// </summary>
        private static bool TryGetPlanarSize(FamilyInstance column, out double width, out double depth)
        {
            width = 0;
            depth = 0;

            FamilySymbol symbol = column.Symbol;
            if (symbol == null)
            {
                return false;
            }

            // The built-in section width is tried first. The ?? falls through to the listed names
            // from Resources.Messages, tried in order by LookupParameter, when the built-in is
            // missing, not a length, or not positive.
            double? nominalWidth = GetNominalLength(symbol,
                BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH)
                ?? GetNominalLength(symbol,
                    Resources.Messages.GL(), Resources.Messages.Gl(), Resources.Messages.GM());
            // Depth follows the same pattern with the built-in section height and a longer name
            // list.
            double? nominalDepth = GetNominalLength(symbol,
                BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT)
                ?? GetNominalLength(symbol,
                    Resources.Messages.GN(), Resources.Messages.hA(), Resources.Messages.Gn(), Resources.Messages.ha(), Resources.Messages.hB());

            // Both sizes must be found. A type that gives only one of them falls back entirely to
            // the geometry envelope.
            if (!nominalWidth.HasValue || !nominalDepth.HasValue
                || nominalWidth.Value <= Tolerance
                || nominalDepth.Value <= Tolerance)
            {
                return false;
            }

            width = nominalWidth.Value;
            depth = nominalDepth.Value;
            return true;
        }

        private static double? GetNominalLength(Element owner, BuiltInParameter parameter)
        {
            Parameter param = owner.get_Parameter(parameter);
            // Non-double parameters are ignored so that AsDouble is only called on numeric
            // storage.
            if (param == null || !param.HasValue
                || param.StorageType != StorageType.Double)
            {
                return null;
            }

            double value = param.AsDouble();
            // A zero or negative value is treated as absent, which lets the caller move on to its
            // next source.
            return value > Tolerance ? value : (double?)null;
        }

        private static double? GetNominalLength(Element owner, params string[] parameterNames)
        {
            // The first name that yields a positive double wins, and later names are not
            // consulted.
            foreach (string parameterName in parameterNames)
            {
                Parameter param = owner.LookupParameter(parameterName);
                if (param == null || !param.HasValue
                    || param.StorageType != StorageType.Double)
                {
                    continue;
                }

                double value = param.AsDouble();
                if (value > Tolerance)
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Measures the plan envelope of the instance's solids along localX and localY, relative to
        /// the family origin. It returns the size and, when the envelope is off-centre, the
        /// horizontal vector from that origin to the envelope centre.
        /// </summary>
        private static bool TryGetConnectorPlanarFrame(
            FamilyInstance column,
            XYZ localX,
            XYZ localY,
            out double width,
            out double depth,
            out XYZ centroidOffset)
        {
            width = 0;
            depth = 0;
            centroidOffset = null;

            // Fine detail and visible geometry only. References are not needed because only edge
            // points are read.
            var options = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine
            };

            GeometryElement geometry = column.get_Geometry(options);
            if (geometry == null)
            {
                return false;
            }

            // Points are taken relative to the family origin, so the offset returned is what the
            // caller adds to transform.Origin.
            XYZ hostOrigin = column.GetTransform().Origin;

            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            bool foundPoint = false;

            foreach (Solid solid in EnumerateConnectorSolids(geometry))
            {
                foreach (Edge edge in solid.Edges)
                {
                    // Tessellated edge points make curved edges count as well. A round section's
                    // envelope comes out as roughly its diameter in both directions.
                    foreach (XYZ world in edge.Tessellate())
                    {
                        // Projection onto the horizontal axes drops height, so points at every
                        // level of the column fold into one plan envelope.
                        XYZ relative = world - hostOrigin;
                        double u = relative.DotProduct(localX);
                        double v = relative.DotProduct(localY);

                        if (u < minX) minX = u;
                        if (u > maxX) maxX = u;
                        if (v < minY) minY = v;
                        if (v > maxY) maxY = v;

                        foundPoint = true;
                    }
                }
            }

            if (!foundPoint)
            {
                return false;
            }

            // For example, u from -0.2 to 0.8 gives a width of 1.0 and a centre of 0.3, so the
            // section centre lies 0.3 ft along localX from the family origin.
            width = maxX - minX;
            depth = maxY - minY;

            // 截面幾何中心相對族原點的偏移向量
            double centerU = (maxX + minX) * 0.5;
            double centerV = (maxY + minY) * 0.5;

            if (Math.Abs(centerU) > Tolerance || Math.Abs(centerV) > Tolerance)
            {
                centroidOffset = localX * centerU + localY * centerV;
            }

            // true only when both extents are positive. A single point or a line of points fails
            // here even though foundPoint is set.
            return width > Tolerance && depth > Tolerance;
        }

        /// <summary>
        /// Yields every solid with positive volume, descending into nested instances. Empty
        /// zero-volume solids in the geometry are skipped.
        /// </summary>
        private static IEnumerable<Solid> EnumerateConnectorSolids(GeometryElement geometry)
        {
            foreach (GeometryObject geometryObject in geometry)
            {
                if (geometryObject is Solid solid && solid.Volume > Tolerance)
                {
                    yield return solid;
                    continue;
                }

                // GetInstanceGeometry returns nested geometry already placed in model coordinates,
                // which is why callers can treat the edge and face points as world positions.
                if (geometryObject is GeometryInstance instance
                    && instance.GetInstanceGeometry() is GeometryElement nested)
                {
                    foreach (Solid nestedSolid in EnumerateConnectorSolids(nested))
                    {
                        yield return nestedSolid;
                    }
                }
            }
        }

        /// <summary>
        /// cover 的來源優先順序：
        /// 1. RebarHostData 的共同 Rebar Cover
        /// 2. 各結構面 Rebar Cover 中的最大值（此時 isUniform = false）
        /// 3. 呼叫端提供的 fallbackCoverCm
        /// </summary>
        private static double ReadCoverOrDefault(
            FamilyInstance column,
            double fallbackCoverCm,
            out bool isUniform)
        {
            // isUniform stays true on the fallback path and on the common-cover path. It turns
            // false only once per-face sampling begins.
            isUniform = true;
            // The fallback is converted to feet before any use, so every return value is in
            // internal units.
            double defaultCover = Units.CmToFeet(fallbackCoverCm);

            RebarHostData hostData = RebarHostData.GetRebarHostData(column);
            if (hostData == null || !hostData.IsValidHost())
            {
                return defaultCover;
            }

            RebarCoverType parameterCover = hostData.GetCommonCoverType();
            if (parameterCover != null)
            {
                // A single cover type shared by all faces is returned directly, without touching
                // geometry.
                return parameterCover.CoverDistance;
            }

            isUniform = false;
            double sampledCover = 0.0;

            // ComputeReferences must be true here. Without it face.Reference would be null and
            // every face would be skipped.
            var options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine
            };

            GeometryElement geometry = column.get_Geometry(options);
            if (geometry != null)
            {
                foreach (Solid solid in EnumerateConnectorSolids(geometry))
                {
                    foreach (Face face in solid.Faces)
                    {
                        Reference faceRef = face.Reference;
                        if (faceRef == null)
                        {
                            continue;
                        }

                        try
                        {
                            RebarCoverType coverType = hostData.GetCoverType(faceRef);
                            // The largest cover over all faces is kept, so mixed covers resolve to
                            // the thickest one.
                            if (coverType != null && coverType.CoverDistance > sampledCover)
                            {
                                sampledCover = coverType.CoverDistance;
                            }
                        }
                        catch (Autodesk.Revit.Exceptions.ApplicationException)
                        {
                            // 非結構面沒有 host cover
                        }
                    }
                }
            }

            // If no face reported a positive cover, the fallback is returned. isUniform still
            // stays false in that case.
            return sampledCover > Tolerance ? sampledCover : defaultCover;
        }

        /// <summary>
        /// 掃描與本柱 bounding box 相交的樓板、結構框架與結構基礎，
        /// 將其在本柱垂直範圍內的高程區間合併為接頭區。
        /// 垂直重疊不超過 1cm 的元件視為僅接觸，直接略過。
        /// </summary>
        private static IReadOnlyList<JointZone> CollectJointZones(
            Document doc, FamilyInstance column, double baseElevation,
            double topElevation)
        {
            // An empty list is returned, never null, when the column has no bounding box.
            var zones = new List<JointZone>();
            var colBBox = column.get_BoundingBox(null);
            if (colBBox == null)
            {
                return zones;
            }

            // The search uses the column's full axis-aligned box, so members that only meet its
            // side faces are included as long as their boxes touch.
            var outline = new Outline(colBBox.Min, colBBox.Max);
            var categories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_StructuralFoundation
            };

            var filter = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(categories))
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(outline));

            var intervals = new List<(double lo, double hi)>();
            foreach (var el in filter)
            {
                var bb = el.get_BoundingBox(null);
                if (bb == null)
                {
                    continue;
                }

                // Each element's Z range is clipped to the column height. For example, a slab from
                // 9.8 to 10.3 on a column ending at 10.0 contributes 9.8 to 10.0.
                double zLo = Math.Max(bb.Min.Z, baseElevation);
                double zHi = Math.Min(bb.Max.Z, topElevation);

                // Overlaps of 1 cm or less are treated as contact and dropped. A slab whose
                // underside sits exactly on the column top clips to zero and never counts.
                if (zHi - zLo > Units.CmToFeet(1.0))
                {
                    intervals.Add((zLo, zHi));
                }
            }

            foreach (var iv in MergeIntervals(intervals))
            {
                zones.Add(new JointZone(iv.Item1, iv.Item2));
            }

            return zones;
        }

        /// <summary>
        /// Sorts by start and folds overlapping or touching intervals together. Since the test is
        /// strictly greater-than, (1,3) and (3,4) become (1,4), and (1,3), (2,5), (6,7) become
        /// (1,5) and (6,7).
        /// </summary>
        private static List<(double, double)> MergeIntervals(
            List<(double, double)> intervals)
        {
            var merged = new List<(double, double)>();
            if (intervals.Count == 0)
            {
                return merged;
            }

            var sorted = intervals.OrderBy(i => i.Item1).ToList();

            foreach (var curr in sorted)
            {
                if (merged.Count == 0 || curr.Item1 > merged[merged.Count - 1].Item2)
                {
                    merged.Add(curr);
                }
                else
                {
                    // An interval fully inside the current one leaves it unchanged. Only a later
                    // end extends it.
                    if (curr.Item2 > merged[merged.Count - 1].Item2)
                    {
                        merged[merged.Count - 1] =
                            (merged[merged.Count - 1].Item1, curr.Item2);
                    }
                }
            }

            return merged;
        }

        private static string GetColumnName(FamilyInstance column)
        {
            // The type name, or a resource string when there is no symbol, is joined with resource
            // strings around the element id's numeric value. This keeps names distinct for columns
            // of the same type.
            return (column.Symbol?.Name ?? Resources.Messages.HX()) + Resources.Messages.GC() + column.Id.Value.ToString() + Resources.Messages.Gc();
        }
    }
}
