/*
 * Creates Revit rebar elements for beam chains inside a single transaction. Generate checks the
 * definition, then handles each chain in turn. For each chain it may change how the beams join
 * slabs and supports, then asks BeamRebarSolver for a layout and turns each bar placement and
 * stirrup set into Rebar elements hosted on the beam at that station. Bars created with end hooks
 * are recorded in a shared list, and after all chains are done their end handles are moved onto
 * outward-facing cover constraints. Counts, code checks and warnings all build up in one
 * BeamRebarResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Geometry;

#nullable disable
namespace MelteLor
{
    public sealed class BeamRebarService
    {
        /// <summary>
        /// Length threshold in the document's internal units. Lines or stirrup edges shorter than
        /// this are treated as degenerate and are never handed to RebarFactory.
        /// </summary>
        private const double Tolerance = 1e-06;
        private readonly Document _doc;
        /// <summary>
        /// One entry per hooked bar that was created: the bar id, the unit direction of its drawn
        /// line, that line's endpoints after the host transform, and which ends were asked for a
        /// hook. GenerateBar fills it and OrientEndHooksOutward reads it. Nothing here clears it,
        /// so it keeps growing for the life of the service.
        /// </summary>
        private readonly List<(ElementId BarId, XYZ LineDir, XYZ LineStart, XYZ LineEnd, bool HookAtStart, bool HookAtEnd)> _hooked = new List<(ElementId, XYZ, XYZ, XYZ, bool, bool)>();

        public BeamRebarService(Document document)
        {
            this._doc = document ?? throw new ArgumentNullException("document");
        }

        public BeamRebarResult Generate(
          IReadOnlyList<BeamChain> chains,
          BeamRebarDefinition definition,
          View3D presentationView = null)
        {
            if (chains == null)
                throw new ArgumentNullException("chains");
            if (definition == null)
                throw new ArgumentNullException("definition");
            // Validate returns every problem it finds. If there are any, they are joined one per
            // line into a single exception message before any transaction starts, so a bad
            // definition changes nothing.
            IReadOnlyList<string> strings = definition.Validate();
            if (strings.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, (IEnumerable<string>)strings));
            BeamRebarResult result = new BeamRebarResult();
            // Every chain and the hook reorientation pass share this one transaction. Any
            // exception below rolls back all rebar and join changes together, so no chain is ever
            // half-written.
            using (Transaction transaction = new Transaction(this._doc, "白蛙工具箱 BIM - [梁筋]"))
            {
                transaction.Start();
                try
                {
                    foreach (BeamChain chain in (IEnumerable<BeamChain>)chains)
                        this.GenerateChain(BeamChainAnalyzer.WithExcludedSupports(chain, definition.Options.ExcludedSupportIds), definition, presentationView, result);
                    // This must run after every chain is generated, because it works on bars
                    // recorded in _hooked during GenerateBar, and still inside the transaction so
                    // its constraint edits commit or roll back with the bars.
                    this.OrientEndHooksOutward(result);
                    transaction.Commit();
                }
                catch
                {
                    if (transaction.HasStarted() && !transaction.HasEnded())
                        transaction.RollBack();
                    throw;
                }
                return result;
            }
        }

        /// <summary>
        /// Each recorded hooked end handle whose actual bar end lies too far outward of the drawn
        /// line end gets a to-cover constraint on an outward-facing face of the same target. A
        /// warning reports how many handles changed. Revit API failures on a single bar are
        /// swallowed, so one bar cannot stop the others.
        /// </summary>
        private void OrientEndHooksOutward(BeamRebarResult result)
        {
            if (this._hooked.Count == 0)
                return;
            // Regenerate is needed so that the centerline curves read below show the bars just
            // created, hooks included.
            this._doc.Regenerate();
            double tipTolerance = Units.CmToFeet(1.0);
            int adjusted = 0;
            foreach ((ElementId barId, XYZ lineDir, XYZ lineStart, XYZ lineEnd, bool start, bool end) in this._hooked)
            {
                Rebar element = this._doc.GetElement(barId) as Rebar;
                if (element != null)
                {
                    try
                    {
                        // Hooks are not suppressed here, so the first curve's start and the last
                        // curve's end are the real tips of the bar as Revit placed it.
                        IList<Curve> curves = element.GetTransformedCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                        if (curves.Count == 0)
                            continue;
                        XYZ firstTip = curves[0].GetEndPoint(0);
                        XYZ lastTip = curves[curves.Count - 1].GetEndPoint(1);
                        RebarConstraintsManager manager = element.GetRebarConstraintsManager();
                        foreach (RebarConstrainedHandle handle in manager.GetAllHandles())
                        {
                            RebarHandleType handleType = handle.GetHandleType();
                            bool atStart = handleType == RebarHandleType.StartOfBar;
                            if (!(atStart && start || handleType == RebarHandleType.EndOfBar && end))
                                continue;
                            // For the start handle, outward means against the line direction. For
                            // the end handle, it means along it.
                            XYZ outward = atStart ? lineDir.Negate() : lineDir;
                            XYZ endPoint = atStart ? lineStart : lineEnd;
                            // The gap is measured along outward from the drawn endpoint. Handles
                            // whose tip sticks out no more than Units.CmToFeet(1.0) beyond it are
                            // left alone.
                            if (((atStart ? firstTip : lastTip) - endPoint).DotProduct(outward) <= tipTolerance)
                                continue;
                            RebarConstraint current = manager.GetCurrentConstraintOnHandle(handle);
                            if (current == null || current.GetTargetElement() == null)
                                continue;

                            RebarConstraint best = null;
                            // Starting at 0.5 means a candidate is only picked if HandleOutwardDot
                            // returns more than 0.5. Among those, the one whose face normal lines
                            // up most closely with outward wins.
                            double bestDot = 0.5;
                            foreach (RebarConstraint cand in manager.GetConstraintCandidatesForHandle(handle, current.GetTargetElement().Id))
                            {
                                // Only cover-type candidates on the handle's current target
                                // element are looked at, so the bar stays tied to the same host.
                                if (!cand.IsToCover())
                                    continue;
                                double dot = HandleOutwardDot(cand, endPoint, lineDir, outward);
                                if (dot > bestDot)
                                {
                                    best = cand;
                                    bestDot = dot;
                                }
                            }
                            if (best == null)
                                continue;
                            // The cover offset is set to zero before the constraint is made
                            // preferred, so the handle sits right on the chosen face's cover.
                            best.SetDistanceToTargetCover(0.0);
                            manager.SetPreferredConstraintForHandle(handle, best);
                            adjusted++;
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException)
                    {
                    }
                }
            }
            if (adjusted <= 0)
                return;
            result.Warnings.Add(string.Format("已把 {0} 个端部弯钩转向统一为“沿梁任立方向往外”，避免转向贴到墙身反面。", (object)adjusted));
        }

        /// <summary>
        /// Scores a constraint candidate by how well its target face both points outward and is
        /// actually crossed by the bar's line. It returns 0 when the face is not planar, faces less
        /// than 0.5 outward, is parallel to the line, or is not hit near the line. Otherwise it
        /// returns the dot product of the face normal with outward. The lineStart parameter gets
        /// the handle's own endpoint.
        /// </summary>
        private static double HandleOutwardDot(
          RebarConstraint c, XYZ lineStart, XYZ lineDir, XYZ outward)
        {
            try
            {
                Transform transform = Transform.Identity;
                PlanarFace face = c.GetTargetHostFaceAndTransform(0, transform) as PlanarFace;
                if (face == null)
                    return 0.0;
                // The transform passed to GetTargetHostFaceAndTransform is used to bring the face
                // normal, and the origin below, into model coordinates before comparing them with
                // the bar line.
                XYZ normal = transform.OfVector(face.FaceNormal).Normalize();
                double dotOut = normal.DotProduct(outward);
                if (dotOut < 0.5)
                    return 0.0;
                XYZ worldOrigin = transform.OfPoint(face.Origin);
                double d = lineDir.DotProduct(normal);
                if (System.Math.Abs(d) < 1e-9)
                    return 0.0;
                // This is a line-plane intersection. t = ((origin − p)·n)/(dir·n) is the signed
                // distance along lineDir to the face plane. For example, with p at (0,0,0),
                // direction (1,0,0) and a plane through (5,0,0) with normal (1,0,0), t = 5/1 and
                // the expected point is (5,0,0).
                XYZ expected = lineStart + lineDir * ((worldOrigin - lineStart).DotProduct(normal) / d);
                // The intersection point is mapped back into the face's own coordinates before
                // projecting. It must lie within Units.CmToFeet(0.5) of the face and inside its
                // bounds, so faces that only share the plane are rejected.
                IntersectionResult ir = face.Project(transform.Inverse.OfPoint(expected));
                if (ir == null || ir.Distance > Units.CmToFeet(0.5) || !face.IsInside(ir.UVPoint))
                    return 0.0;
                return dotOut;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Decides whether a joined floor, wall or column may take part in the join-order changes.
        /// Walls are rejected when their type name matches FormworkTools.ContainsKeyword or
        /// GeometryHelpers.IsSimpleWallType says so. Floors are rejected only on the keyword. Any
        /// other element is accepted.
        /// </summary>
        private static bool IsEligibleHandleHost(Element e)
        {
            switch (e)
            {
                case Wall wall:
                    return !FormworkTools.ContainsKeyword(((Element)wall.WallType)?.Name)
                        && !GeometryHelpers.IsSimpleWallType(wall.WallType);
                case Floor floor:
                    return !FormworkTools.ContainsKeyword(((Element)floor.FloorType)?.Name);
                default:
                    return true;
            }
        }

        private void GenerateChain(
          BeamChain chain,
          BeamRebarDefinition definition,
          View3D view,
          BeamRebarResult result)
        {
            // A chain with no spans gets a warning with its label and is not counted in
            // ChainsProcessed.
            if (chain.Spans.Count == 0)
            {
                result.Warnings.Add("第 " + chain.Label + " 根梁只有一段跨度（两述支座），已跳过。");
            }
            else
            {
                // With BeamCutsSlab set, two join passes run before any rebar is placed, so the
                // bars are hosted on the beam geometry as it will be after the changes.
                if (definition.Options.BeamCutsSlab)
                {
                    int switched = 0;
                    // First pass: for each eligible floor joined to a beam of the chain, if the
                    // floor is the cutting element, the join order is switched. A join pair that
                    // the API rejects with ArgumentException is skipped.
                    foreach (BeamGeometry beam in chain.Beams)
                    {
                        Element beamElement = this._doc.GetElement(beam.ElementId);
                        if (beamElement == null)
                            continue;

                        foreach (ElementId jid in JoinGeometryUtils.GetJoinedElements(this._doc, beamElement))
                        {
                            Element other = this._doc.GetElement(jid);
                            if (other == null || other.Category?.BuiltInCategory != BuiltInCategory.OST_Floors || !IsEligibleHandleHost(other))
                                continue;
                            try
                            {
                                if (JoinGeometryUtils.IsCuttingElementInJoin(this._doc, other, beamElement))
                                {
                                    JoinGeometryUtils.SwitchJoinOrder(this._doc, other, beamElement);
                                    switched++;
                                }
                            }
                            catch (Autodesk.Revit.Exceptions.ArgumentException)
                            {
                            }
                        }
                    }
                    if (switched > 0)
                        result.Warnings.Add(string.Format("已将加腋构件设为切割该梁的构件，{0} 生成后侧面会被切成两片（{1} 处）。", (object)chain.Label, (object)switched));

                    // Second pass: for each eligible floor joined to a beam, any eligible column
                    // or wall joined to that floor is checked. If its bounding box meets the
                    // beam's box grown by 0.5 on every axis and the floor cuts it, the order is
                    // switched.
                    int switchedReverse = 0;
                    foreach (BeamGeometry rbeam in chain.Beams)
                    {
                        Element rbeamElement = this._doc.GetElement(rbeam.ElementId);
                        BoundingBoxXYZ rbb = rbeamElement?.get_BoundingBox(null);
                        if (rbeamElement == null || rbb == null)
                            continue;

                        // The grown box limits the second pass to supports next to this beam. The
                        // floor may be joined to supports anywhere along it.
                        Outline grown = new Outline(
                          rbb.Min - new XYZ(0.5, 0.5, 0.5),
                          rbb.Max + new XYZ(0.5, 0.5, 0.5));

                        foreach (ElementId jid in JoinGeometryUtils.GetJoinedElements(this._doc, rbeamElement))
                        {
                            Element sup = this._doc.GetElement(jid);
                            if (sup == null || sup.Category?.BuiltInCategory != BuiltInCategory.OST_Floors || !IsEligibleHandleHost(sup))
                                continue;

                            foreach (ElementId kid in JoinGeometryUtils.GetJoinedElements(this._doc, sup))
                            {
                                Element kicker = this._doc.GetElement(kid);
                                BuiltInCategory? kickerCategory = kicker?.Category?.BuiltInCategory;
                                if ((kickerCategory != BuiltInCategory.OST_StructuralColumns && kickerCategory != BuiltInCategory.OST_Walls) || !IsEligibleHandleHost(kicker))
                                    continue;

                                BoundingBoxXYZ bb = kicker.get_BoundingBox(null);
                                if (bb == null || !grown.Intersects(new Outline(bb.Min, bb.Max), 0.0))
                                    continue;

                                try
                                {
                                    if (JoinGeometryUtils.IsCuttingElementInJoin(this._doc, sup, kicker))
                                    {
                                        JoinGeometryUtils.SwitchJoinOrder(this._doc, sup, kicker);
                                        switchedReverse++;
                                    }
                                }
                                catch (Autodesk.Revit.Exceptions.ArgumentException)
                                {
                                }
                            }
                        }
                    }
                    if (switchedReverse > 0)
                        result.Warnings.Add(string.Format("{0}：{1} 处支座也会反过来切割加腋构件,已切到端墙朕从侧阴影截断。", (object)chain.Label, (object)switchedReverse));
                }
                // The solver's checks are passed on as they are. Bars are created before stirrups,
                // and a chain is counted only after both loops finish without throwing.
                BeamLayout layout = BeamRebarSolver.Solve(chain, definition);
                result.Checks.AddRange((IEnumerable<CodeCheck>)layout.Checks);
                foreach (BeamBarPlacement bar in layout.Bars)
                    this.GenerateBar(chain, definition, bar, view, result);
                foreach (BeamStirrupSet stirrups in layout.Stirrups)
                    this.GenerateStirrups(chain, definition, stirrups, view, result);
                ++result.ChainsProcessed;
            }
        }

        /// <summary>
        /// Turns one bar placement into a straight Rebar. It looks up the bar type and hook, builds
        /// the line from the chain's stations and offsets, and picks a host beam at the bar's mid
        /// station. It records hooked bars for OrientEndHooksOutward and adds to the count for the
        /// bar's role. A missing bar type or a zero-length line ends the method with no warning.
        /// </summary>
        private void GenerateBar(
          BeamChain chain,
          BeamRebarDefinition def,
          BeamBarPlacement bar,
          View3D view,
          BeamRebarResult result)
        {
            Autodesk.Revit.DB.Structure.RebarBarType rebarBarType = bar.BarType ?? BeamRebarService.RebarFor(def, bar.Role);
            if (rebarBarType == null)
                return;
            XYZ start = chain.PointAt(bar.StartStation, bar.Across, bar.Up);
            XYZ end = chain.PointAt(bar.EndStation, bar.Across, bar.Up);
            if (start.DistanceTo(end) < Tolerance)
                return;
            // The host is the beam whose length range holds the bar's middle station, so a bar
            // crossing several beams is hosted on just one.
            Element host = this.CoverHostAt(chain, (bar.StartStation + bar.EndStation) / 2.0);
            if (host == null)
            {
                result.Warnings.Add("钢筋「" + bar.Label + "」找不到构造面作为主体，已跳过。");
            }
            else
            {
                IList<Curve> lineCurves = (IList<Curve>)new List<Curve>()
                {
                    (Curve) Line.CreateBound(start, end)
                };
                // The bar's plane normal is horizontal and at right angles to the chain. For a
                // chain direction of (1,0,0), BasisZ × (1,0,0) gives (0,1,0), so the bar lies in
                // the vertical plane through the beam axis.
                XYZ normal = XYZ.BasisZ.CrossProduct(chain.Direction).Normalize();
                // When a beam in the chain has a ToReal transform, both the line and the normal
                // are moved by it. That keeps them in the same space as the host.
                Transform transform = BeamRebarService.HostTransform(chain);
                if (transform != null)
                {
                    lineCurves = (IList<Curve>)lineCurves.Select<Curve, Curve>((Func<Curve, Curve>)(c => c.CreateTransformed(transform))).ToList<Curve>();
                    normal = transform.OfVector(normal);
                }
                Rebar rebar;
                bool hasHook;
                using (BarTerminationsData termProvider = new BarTerminationsData(this._doc))
                {
                    ElementId hookId = BeamRebarService.HookId(BeamRebarService.HookOf(def, bar.Role), RebarStyle.Standard, bar.Label, result);
                    // A bar is recorded for reorientation only if a valid hook id was found and at
                    // least one end asked for a hook. If HookId returns invalid, the bar is still
                    // made, with no hooks.
                    hasHook = hookId != ElementId.InvalidElementId && (bar.HookAtStart || bar.HookAtEnd);
                    termProvider.HookTypeIdAtStart = bar.HookAtStart ? hookId : ElementId.InvalidElementId;
                    termProvider.HookTypeIdAtEnd = bar.HookAtEnd ? hookId : ElementId.InvalidElementId;
                    // Top bars turn their hooks to the left and all others to the right, the same
                    // on both ends. OrientEndHooksOutward later changes the end constraints only
                    // where the placed tip lies outward of the line.
                    RebarHookOrientation hookOrientation = bar.IsTop ? RebarHookOrientation.Left : RebarHookOrientation.Right;
                    termProvider.TerminationOrientationAtStart = hookOrientation;
                    termProvider.TerminationOrientationAtEnd = hookOrientation;
                    rebar = RebarFactory.CreateRebar(this._doc, RebarStyle.Standard, rebarBarType, host, normal, lineCurves, termProvider, true, true);
                }
                if (rebar == null)
                {
                    result.Warnings.Add("钢筋「" + bar.Label + "」生成失败，已跳过。");
                }
                else
                {
                    if (rebar.IsRebarShapeDriven())
                        rebar.GetShapeDrivenAccessor().SetLayoutAsSingle();
                    BeamRebarService.Configure(rebar, def.Options, view);
                    result.CreatedRebarIds.Add(rebar.Id);
                    if (hasHook)
                    {
                        XYZ lineStart = lineCurves[0].GetEndPoint(0);
                        XYZ lineEnd = lineCurves[0].GetEndPoint(1);
                        // The stored line is the transformed one, so it is in the same coordinates
                        // as the bar's centerline read back later.
                        XYZ lineVector = lineEnd - lineStart;
                        if (lineVector.GetLength() > Tolerance)
                            this._hooked.Add((rebar.Id, lineVector.Normalize(), lineStart, lineEnd, bar.HookAtStart, bar.HookAtEnd));
                    }
                    // Only these roles add to a count. A bar with any other role is still created
                    // and listed in CreatedRebarIds.
                    switch (bar.Role)
                    {
                        case BeamBarRole.Top:
                        case BeamBarRole.Bottom:
                            ++result.LongitudinalBars;
                            break;
                        case BeamBarRole.NodeTop:
                        case BeamBarRole.NodeBottom:
                            ++result.NodeBars;
                            break;
                        case BeamBarRole.SpanExtra:
                            ++result.ExtraBars;
                            break;
                        case BeamBarRole.Skin:
                            ++result.SkinBars;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first non-null ToReal among the chain's beams, or null when none has one. In
        /// that case curves are used as computed.
        /// </summary>
        private static Transform HostTransform(BeamChain chain)
        {
            return chain.Beams.Select<BeamGeometry, Transform>((Func<BeamGeometry, Transform>)(b => b.ToReal)).FirstOrDefault<Transform>((Func<Transform, bool>)(t => t != null));
        }

        /// <summary>
        /// Fallback bar type used when the placement has none. Node and span-extra roles take the
        /// first node or span entry that has a bar type, so every such bar without its own type
        /// shares that one type.
        /// </summary>
        private static Autodesk.Revit.DB.Structure.RebarBarType RebarFor(
          BeamRebarDefinition def,
          BeamBarRole role)
        {
            switch (role)
            {
                case BeamBarRole.Top:
                    return def.Top.BarType;
                case BeamBarRole.Bottom:
                    return def.Bottom.BarType;
                case BeamBarRole.Skin:
                    return def.Skin.BarType;
                case BeamBarRole.NodeTop:
                case BeamBarRole.NodeBottom:
                    return def.Nodes.FirstOrDefault<BeamNodeReinforcement>((Func<BeamNodeReinforcement, bool>)(n => n.BarType != null))?.BarType;
                case BeamBarRole.SpanExtra:
                    return def.Spans.FirstOrDefault<BeamSpanReinforcement>((Func<BeamSpanReinforcement, bool>)(s => s.BarType != null))?.BarType;
                default:
                    return (Autodesk.Revit.DB.Structure.RebarBarType)null;
            }
        }

        /// <summary>
        /// Node bars reuse the Top or Bottom end hook. Skin, span-extra and any other role get a
        /// null hook, which HookId turns into no hook.
        /// </summary>
        private static RebarHookType HookOf(BeamRebarDefinition def, BeamBarRole role)
        {
            switch (role)
            {
                case BeamBarRole.Top:
                    return def.Top.EndHookType;
                case BeamBarRole.Bottom:
                    return def.Bottom.EndHookType;
                case BeamBarRole.NodeTop:
                    return def.Top.EndHookType;
                case BeamBarRole.NodeBottom:
                    return def.Bottom.EndHookType;
                default:
                    return (RebarHookType)null;
            }
        }

        /// <summary>
        /// Walks the beams keeping a running total of lengths and returns the beam whose [start,
        /// end] range holds the station, with Tolerance at both ends. With lengths 10 and 8,
        /// station 12 falls in [10, 18], the second beam. Station 10 matches the first beam because
        /// it is checked first. A station past the end falls back to the first beam.
        /// </summary>
        private Element CoverHostAt(BeamChain chain, double station)
        {
            double start = 0.0;
            foreach (BeamGeometry beam in chain.Beams)
            {
                double b = start + beam.Length;
                if (station >= start - Tolerance && station <= b + Tolerance)
                    return this._doc.GetElement(beam.ElementId);
                start = b;
            }
            return this._doc.GetElement(chain.Beams[0].ElementId);
        }

        /// <summary>
        /// Creates one stirrup set. It needs at least one run and a stirrup bar type, and it skips
        /// with a warning when the cross-section rectangle is degenerate. Extra rebars from
        /// multi-run layouts are configured and added to StirrupSets just like the first one.
        /// StirrupPieces grows by set.Count no matter how many elements the layout produced.
        /// </summary>
        private void GenerateStirrups(
          BeamChain chain,
          BeamRebarDefinition definition,
          BeamStirrupSet set,
          View3D view,
          BeamRebarResult result)
        {
            if (set.Runs.Count == 0 || definition.Stirrups.BarType == null)
                return;
            // A set whose SpanIndex matches no span is labelled with the first span.
            BeamSpan beamSpan = chain.Spans.FirstOrDefault<BeamSpan>((Func<BeamSpan, bool>)(s => s.Index == set.SpanIndex)) ?? chain.Spans[0];
            // The lowest StartElevation among the runs is where the first stirrup goes. It is
            // passed to PointAt as the station argument.
            double startElevation = set.Runs.OrderBy<StirrupRun, double>((Func<StirrupRun, double>)(r => r.StartElevation)).First<StirrupRun>().StartElevation;
            // The envelope is built here only to check it. StirrupRebar builds it again at each
            // run's elevation.
            if (BeamRebarService.StirrupEnvelope(chain, set, startElevation) == null)
            {
                result.Warnings.Add("箍筋「" + beamSpan.Label + "」的出脚钩参数大於断面，已跳过该箍筋。");
            }
            else
            {
                Element host = this.CoverHostAt(chain, set.Stations.Count > 0 ? set.Stations[0] : beamSpan.MidStation);
                if (host == null)
                    return;
                // Only hook types in the StirrupTie style are accepted. Any other style gives a
                // warning and a stirrup with no hooks.
                ElementId hookId = BeamRebarService.HookId(definition.Stirrups.HookType, RebarStyle.StirrupTie, "箍筋 " + beamSpan.Label, result);
                Rebar rebar = this.StirrupRebar(chain, definition, set, host, hookId, startElevation);
                if (rebar == null)
                {
                    result.Warnings.Add("箍筋「" + beamSpan.Label + "」生成失败，已跳过。");
                }
                else
                {
                    // The lambda lets ConfigureStirrup create one more stirrup at each run's own
                    // StartElevation, on the same host with the same hook.
                    List<Rebar> rebarList = BeamRebarService.ConfigureStirrup(rebar, set, beamSpan.Label, result, (Func<StirrupRun, Rebar>)(r => this.StirrupRebar(chain, definition, set, host, hookId, r.StartElevation)));
                    BeamRebarService.Configure(rebar, definition.Options, view);
                    result.CreatedRebarIds.Add(rebar.Id);
                    ++result.StirrupSets;
                    foreach (Autodesk.Revit.DB.Structure.Rebar extra in rebarList)
                    {
                        BeamRebarService.Configure(extra, definition.Options, view);
                        result.CreatedRebarIds.Add(extra.Id);
                        ++result.StirrupSets;
                    }
                    result.StirrupPieces += set.Count;
                }
            }
        }

        /// <summary>
        /// Builds one closed stirrup at the given elevation. Its plane normal is the beam
        /// direction, so the rectangle lies in the beam's cross-section. Hook orientation comes
        /// from HookGeometry.Inward on the untransformed curves. Curves and normal then get the
        /// same host transform used for the main bars.
        /// </summary>
        private Rebar StirrupRebar(
          BeamChain chain,
          BeamRebarDefinition def,
          BeamStirrupSet set,
          Element host,
          ElementId hookId,
          double elevation)
        {
            IList<Curve> curves = BeamRebarService.StirrupEnvelope(chain, set, elevation);
            if (curves == null || def.Stirrups.BarType == null)
                return null;
            XYZ beamDirection = chain.Direction;
            Rebar stirrup;
            using (BarTerminationsData termProvider = new BarTerminationsData(this._doc))
            {
                RebarHookOrientation termination = HookGeometry.Inward(curves, beamDirection);
                termProvider.HookTypeIdAtStart = hookId;
                termProvider.HookTypeIdAtEnd = hookId;
                termProvider.TerminationOrientationAtStart = termination;
                termProvider.TerminationOrientationAtEnd = termination;
                Transform transform = BeamRebarService.HostTransform(chain);
                if (transform != null)
                {
                    curves = (IList<Curve>)curves.Select<Curve, Curve>((Func<Curve, Curve>)(c => c.CreateTransformed(transform))).ToList<Curve>();
                    beamDirection = transform.OfVector(beamDirection);
                }
                stirrup = RebarFactory.CreateRebar(this._doc, RebarStyle.StirrupTie, def.Stirrups.BarType, host, beamDirection, curves, termProvider, true, true);
            }
            return stirrup;
        }

        /// <summary>
        /// Builds the four edges of the stirrup rectangle in order: bottom-left, bottom-right,
        /// top-right, top-left, then back to the start through the modulo. If any edge is shorter
        /// than Tolerance it returns null, for example when HalfWidth is 0 or TopUp equals
        /// BottomUp.
        /// </summary>
        private static IList<Curve> StirrupEnvelope(
          BeamChain chain,
          BeamStirrupSet set,
          double elevation)
        {
            List<XYZ> point = new List<XYZ>()
            {
                chain.PointAt(elevation, -set.HalfWidth, set.BottomUp),
                chain.PointAt(elevation, set.HalfWidth, set.BottomUp),
                chain.PointAt(elevation, set.HalfWidth, set.TopUp),
                chain.PointAt(elevation, -set.HalfWidth, set.TopUp)
            };
            List<Curve> curves = new List<Curve>();
            for (int index = 0; index < point.Count; ++index)
            {
                XYZ corner = point[index];
                XYZ next = point[(index + 1) % point.Count];
                if (corner.DistanceTo(next) < Tolerance)
                    return (IList<Curve>)null;
                curves.Add((Curve)Line.CreateBound(corner, next));
            }
            return (IList<Curve>)curves;
        }

        /// <summary>
        /// Lays out a stirrup's runs and returns any extra rebars it had to create. An empty list
        /// means the layout, if any, sits on the given rebar alone. A single run uses
        /// number-with-spacing when its count is above 1, and a count of 1 keeps one stirrup.
        /// </summary>
        private static List<Autodesk.Revit.DB.Structure.Rebar> ConfigureStirrup(
          Autodesk.Revit.DB.Structure.Rebar rebar,
          BeamStirrupSet set,
          string label,
          BeamRebarResult result,
          Func<StirrupRun, Autodesk.Revit.DB.Structure.Rebar> createAt)
        {
            List<Autodesk.Revit.DB.Structure.Rebar> rebarList = new List<Autodesk.Revit.DB.Structure.Rebar>();
            if (!rebar.IsRebarShapeDriven() || set.Runs.Count == 0)
                return rebarList;
            RebarShapeDrivenAccessor accessor = rebar.GetShapeDrivenAccessor();
            if (set.Runs.Count == 1)
            {
                StirrupRun run = set.Runs[0];
                if (run.Count > 1)
                    accessor.SetLayoutAsNumberWithSpacing(run.Count, run.Spacing, true, true, true);
                return rebarList;
            }

            // For multiple runs, a custom spacing formula is tried first when
            // StirrupLayoutTools.HayCustomSpacing is set. If that path throws a Revit API
            // exception, control drops to StirrupLayoutTools.CreateStirrupRebars.
            CustomSpacingFormula.Layout layout = StirrupLayoutTools.HayCustomSpacing ? CustomSpacingFormula.Build(set.Runs) : (CustomSpacingFormula.Layout)null;
            if (layout != null)
            {
                try
                {
                    RevitExtensions.ThrowCustomSpacingUnsupported(accessor, layout.Formula, layout.ArrayLength, true, true, true);
                    return rebarList;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                }
            }
            try
            {
                // Any exception here gives a warning and an empty list, so only the first stirrup
                // element is kept for the set.
                return StirrupLayoutTools.CreateStirrupRebars(((Element)rebar).Document, rebar, set.Runs, createAt);
            }
            catch (Exception ex)
            {
                result.Warnings.Add(string.Format("箍筋「{0}」的多段排筋坡算失败，已退判以单段生成（{1}）。", (object)label, (object)ex.Message));
                return rebarList;
            }
        }

        /// <summary>
        /// Returns InvalidElementId for a null hook, or for a hook whose style does not match the
        /// bar style, which also adds a warning naming the hook, its style and the bar label.
        /// Callers treat InvalidElementId as no hook on that end.
        /// </summary>
        private static ElementId HookId(
          RebarHookType hook,
          RebarStyle style,
          string label,
          BeamRebarResult result)
        {
            if (hook == null)
                return ElementId.InvalidElementId;
            if (hook.Style != style)
            {
                result.Warnings.Add(string.Format("弯钩「{0}」的形式（{1}）与「{2}」不符，已使用默认弯钩。", (object)((Element)hook).Name, (object)hook.Style, (object)label));
                return ElementId.InvalidElementId;
            }
            return ((Element)hook).Id;
        }

        private static void Configure(
          Autodesk.Revit.DB.Structure.Rebar rebar,
          BeamRebarOptions options,
          View3D view)
        {
            // Unobscured visibility is set only for a non-template view. API failures are ignored
            // so the bar is still kept.
            if (view != null && !view.IsTemplate)
            {
                try
                {
                    rebar.SetUnobscuredInView((View)view, options.UnobscuredInView);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                }
            }
            // The partition name is written only when the option is non-blank and the bar has a
            // writable text parameter with that name. Otherwise the bar is left unchanged.
            if (string.IsNullOrWhiteSpace(options.PartitionName))
                return;
            Parameter parameter = ((Element)rebar).LookupParameter("分区");
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
                return;
            parameter.Set(options.PartitionName);
        }
    }
}
