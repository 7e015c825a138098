/*
 * Proposes and applies a reroute for network conflicts at three-way junctions where a straight
 * horizontal run meets a branch. Propose runs the route once to collect conflict diagnostics and
 * finds each junction among the split segments. It then tries bend angles and lengths, replacing
 * each branch segment with three spans, and re-runs the route until one preview passes with no
 * errors, skips or rollback. The proposal carries cloned settings and a fingerprint of lines and
 * settings, and Apply refuses it unless the current fingerprint still matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Icons;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>Sıkışan hatta yalnız zaten belirlenmiş diameter kadar patch/kısa bağlantı önerir; çap, slope, sistem/tip ataması yapmaz.</summary>
    public sealed class MepCorrectionPlanner
    {
        private readonly Document _doc;
        /// <summary>
        /// Set before the candidate's result is checked, so after a failed Propose it holds the
        /// last attempt that reached the route run.
        /// </summary>
        public MepRoutePreview? LastAttempt { get; private set; }
        /// <summary>
        /// Set by Propose to the run of the unmodified network, even when Propose then throws.
        /// </summary>
        public MepRoutePreview? Original { get; private set; }
        public MepCorrectionPlanner(Document doc) { _doc = doc; }

        /// <summary>
        /// Every failure throws InvalidOperationException, including a network with no errors and
        /// no rollback; settings is changed during candidate runs and restored in finally.
        /// </summary>
        public MepCorrectionProposal Propose(IReadOnlyList<CurveElement> lines, PipeRunDefinition settings, double radiusMm)
        {
            if (!double.IsFinite(radiusMm) || radiusMm < 100 || radiusMm > 2000) throw new InvalidOperationException(Localization.Text("CorrectionRadiusInvalid"));
            MepRoutePreview original=new MepManagedRoute(_doc).Run(lines,settings,true);Original=original;if(original.Result.Errors.Count==0&&!original.Result.RolledBack)throw new InvalidOperationException(Localization.Text("CorrectionCalculatedNoConflict"));
            var conflicts=original.Result.Diagnostics.Where(d=>d.Title.StartsWith(Localization.Text("NetworkConflict"),StringComparison.Ordinal)).ToList();if(conflicts.Count==0)throw new InvalidOperationException(Localization.Text("CorrectionConflictAtomMissing"));
            // Splits with the larger of the join tolerance and the document's short-curve
            // tolerance; the junction search below works on indices into this list.
            var segments=CurveIntersector.SplitCurves(lines,Math.Max(settings.JoinTolerance,_doc.Application.ShortCurveTolerance),settings.ConnectCrossings);
            var changes=new List<(int Index,XYZ Point,XYZ End,XYZ Side,double Angle)>();
            foreach(var conflict in conflicts)
            {
                // Matching is done in plan, ignoring Z, and the nearest segment endpoint must lie
                // within the larger of join tolerance and alignment shift.
                var point=segments.SelectMany(s=>new[]{s.Start,s.End}).OrderBy(p=>Flatten(p-conflict.Point).GetLength()).First();
                if(Flatten(point-conflict.Point).GetLength()>Math.Max(settings.JoinTolerance,settings.MaxAlignmentShift)+1e-5)throw new InvalidOperationException(Localization.Text("CorrectionPointAccepted"));
                // Each segment touching the junction gives its index and its far endpoint; exactly
                // three are required, so junctions with two or four legs are refused.
                var junction=segments.Select((s,i)=>(s,i)).Where(p=>p.s.Start.DistanceTo(point)<=settings.JoinTolerance+1e-6||p.s.End.DistanceTo(point)<=settings.JoinTolerance+1e-6).Select(p=>(Index:p.i,End:p.s.Start.DistanceTo(point)<p.s.End.DistanceTo(point)?p.s.End:p.s.Start)).ToList();
                if(junction.Count!=3)throw new InvalidOperationException(Localization.Text("CorrectionTakeoffPoint"));
                var dirs=junction.Select(j=>(j.End-point).Normalize()).ToList();
                // The widest pair is the through run: for legs at 0°, 180° and 90° it is the
                // 0°/180° pair, and index 3-i0-i1 is the branch.
                int i0=0,i1=1;for(int i=0;i<3;i++)for(int j=i+1;j<3;j++)if(dirs[i].AngleTo(dirs[j])>dirs[i0].AngleTo(dirs[i1])){i1=j;i0=i;}
                int i2=3-i0-i1;
                if(dirs[i0].AngleTo(dirs[i1])<Math.PI-settings.AlignTolerance||dirs.Any(d=>Math.Abs(d.Z)>1e-5))throw new InvalidOperationException(Localization.Text("CorrectionTooSharp"));
                // side is the run direction on the branch's side, so the recorded angle is at most
                // 90 degrees; a branch within one degree of the run is refused.
                var existing=dirs[i2];var side=dirs[i0];if(side.DotProduct(existing)<0)side=-side;
                if(side.AngleTo(existing)<Math.PI/180)throw new InvalidOperationException(Localization.Text("CorrectionTooSharp"));
                changes.Add((junction[i2].Index,point,junction[i2].End,side,side.AngleTo(existing)*180/Math.PI));
            }
            // A branch segment named by two conflicts would be replaced twice, so shared indices
            // are refused.
            if(changes.Select(c=>c.Index).Distinct().Count()!=changes.Count)throw new InvalidOperationException(Localization.Text("CorrectionSharedPipe"));
            // The angle nearest the measured ones goes first: for branches at 80° and 60°,
            // deviations sum to 50 for 45° and 40 for 90°, so 90° leads.
            var angles=new[]{45d,90d}.OrderBy(a=>changes.Sum(c=>Math.Abs(c.Angle-a)));
            string reason=Localization.Text("CorrectionNoCandidate");
            double radius=Units.MmToFeet(radiusMm);
            foreach(var angle in angles)foreach(var extension in new[]{0.5,0.75,1d})
            {
                var test=segments.ToList();bool fits=true;
                // Working from the highest index down keeps the indices of pending changes valid
                // after one span is replaced by three.
                foreach(var change in changes.OrderByDescending(c=>c.Index))
                {
                    XYZ start=change.Point,end=change.End;
                    var directionToPoint=(end-start).Normalize();
                    double length=radius*extension;
                    // The bend may use at most 70% of the branch length.
                    if(length>start.DistanceTo(end)*0.7){fits=false;break;}
                    // offset is the branch direction without its run component; normal points at
                    // the chosen angle from the run toward the branch.
                    var offset=(directionToPoint-change.Side*directionToPoint.DotProduct(change.Side)).Normalize();
                    double radians=angle*Math.PI/180;
                    var normal=change.Side*Math.Cos(radians)+offset*Math.Sin(radians);
                    // arcPoint lies along normal at joinPoint's perpendicular distance: with
                    // radius 2 ft, extension 0.5 and a branch square to the run, length is 1 and
                    // at 45° the arc point is 1/sin45 ≈ 1.41 ft away, inside the radius.
                    var joinPoint=start+directionToPoint*length;var arcPoint=start+normal*((joinPoint-start).DotProduct(offset)/Math.Sin(radians));
                    // Each new leg must reach 1.5 diameters and clear the join and short-curve
                    // tolerances.
                    var minimumLeg=Math.Max(settings.Diameter*1.5,Math.Max(settings.JoinTolerance*3,_doc.Application.ShortCurveTolerance*2));
                    if(arcPoint.DistanceTo(start)>radius||new[]{start.DistanceTo(arcPoint),arcPoint.DistanceTo(joinPoint),joinPoint.DistanceTo(end)}.Any(v=>v<minimumLeg)){fits=false;break;}
                    var source=test[change.Index].Source;
                    test.RemoveAt(change.Index);
                    test.InsertRange(change.Index,new[]{new CurveIntersector.CurveSpan(source,start,arcPoint),new CurveIntersector.CurveSpan(source,arcPoint,joinPoint),new CurveIntersector.CurveSpan(source,joinPoint,end)});
                }
                if(!fits)continue;
                // These flags make the next run use the rerouted pieces and check clearance;
                // finally clears them even if the run throws.
                settings.ProposedPieces=test;settings.CheckCorrectionClearance=true;
                try
                {
                    var preview=new MepManagedRoute(_doc).Run(lines,settings,true);LastAttempt=preview;
                    // Settings are cloned before finally clears the flags, so the proposal keeps
                    // the pieces that passed.
                    if(!preview.Result.RolledBack&&preview.Result.Errors.Count==0&&preview.Result.Skipped.Count==0)
                        return new MepCorrectionProposal{Settings=settings.Clone(),Fingerprint=Fingerprint(lines,settings),Preview=preview,Conflicts=conflicts,Summary=Localization.Text("CorrectionSummary",changes.Count,angle,radiusMm)+Localization.Text("CorrectionSummaryPieces")+(settings.Slope!=null?Localization.Text("CorrectionSummarySlope"):Localization.Text("CorrectionSummaryNoSlope"))+Localization.Text("CorrectionSummaryApply")};
                    // Only runs with errors update the reason; a run that fails only by skips or
                    // rollback keeps the earlier message.
                    if(preview.Result.Errors.Count>0)reason=preview.Result.Diagnostics.FirstOrDefault()?.Detail??preview.Result.Errors.First();
                }
                finally{settings.ProposedPieces=null;settings.CheckCorrectionClearance=false;}
            }
            throw new InvalidOperationException(Localization.Text("BendCapFailed",(object)reason));
        }

        public MepRoutePreview Apply(IReadOnlyList<CurveElement> lines,PipeRunDefinition current,MepCorrectionProposal proposal)
        {
            // Source el ile silinmiş/yenilenmiş ise bu snapshot ile yapılacak plan seçtiğiniz konumdan başka bir modele uygulanabilir; kullanıcı yeniden önizleme almak zorunda kalır.
            if(Fingerprint(lines,current)!=proposal.Fingerprint)throw new InvalidOperationException(Localization.Text("CorrectionStale"));
            // Runs the stored settings with their proposed pieces, passing false where the preview
            // runs in Propose pass true.
            return new MepManagedRoute(_doc).Run(lines,proposal.Settings,false);
        }
        private static XYZ Flatten(XYZ p)=>new XYZ(p.X,p.Y,0);
        /// <summary>
        /// Sorting lines by UniqueId makes the key independent of selection order. ProposedPieces
        /// and CheckCorrectionClearance are left out, so a key taken in Propose matches one from
        /// unchanged settings in Apply.
        /// </summary>
        private static string Fingerprint(IReadOnlyList<CurveElement> lines,PipeRunDefinition s)=>
            string.Join(Localization.Text("FingerprintSeparator"),lines.OrderBy(l=>l.UniqueId).Select(l=>l.UniqueId+FormatPoint(l.GeometryCurve.GetEndPoint(0))+FormatPoint(l.GeometryCurve.GetEndPoint(1))))
            +string.Join(Localization.Text("FingerprintSeparator"),new object[]{s.SystemTypeId,s.PipeTypeId,s.LevelId,FormatNumber(s.Diameter),FormatNumber(s.JoinTolerance),FormatNumber(s.MaxAlignmentShift),FormatNumber(s.AlignTolerance),FormatNumber(s.CollinearTolerance),s.AlignThroughRuns,s.CreateFittings,s.DeleteSourceLines,s.ConnectCrossings,FormatSlope(s.Slope)})
            +string.Join(Localization.Text("FingerprintSeparator"),s.BranchSlopes.OrderBy(b=>b.Key).Select(b=>b.Key+FormatSlope(b.Value)));
        /// <summary>
        /// Round-trip format in invariant culture, so any change to a coordinate or tolerance
        /// changes the key on every locale.
        /// </summary>
        internal static string FormatNumber(double v)=>v.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
        internal static string FormatPoint(XYZ?p)=>p==null?"-":FormatNumber(p.X)+","+FormatNumber(p.Y)+","+FormatNumber(p.Z);
        internal static string FormatSlope(SlopeSettings? v)=>v==null?"-":FormatNumber(v.Percent)+FormatPoint(v.Outlet)+","+(v.OutletElevation.HasValue?FormatNumber(v.OutletElevation.Value):"-")+","+FormatNumber(v.VerticalTolerance);
        /// <summary>
        /// Clearance of a corrected network: two created pipes that are not joined to each other
        /// must stay apart by their radii. Every pair that comes closer is an error of the run.
        /// </summary>
        public static void Execute(Document doc,PipeRunResult result)
        {
            var pipes=result.PipeIds.Select(doc.GetElement).OfType<MEPCurve>().Where(p=>p.Location is LocationCurve).ToList();
            for(int i=0;i<pipes.Count;i++)
                for(int j=i+1;j<pipes.Count;j++)
                {
                    if(SharesConnection(pipes[i],pipes[j]))continue;
                    Curve a=((LocationCurve)pipes[i].Location).Curve,b=((LocationCurve)pipes[j].Location).Curve;
                    double gap=Enumerable.Range(0,11).Select(k=>b.Distance(a.Evaluate(k/10.0,true))).Concat(Enumerable.Range(0,11).Select(k=>a.Distance(b.Evaluate(k/10.0,true)))).Min();
                    if(gap<(pipes[i].Diameter+pipes[j].Diameter)/2)result.Errors.Add(Localization.Text("NetworkConflict",pipes[i].Id,pipes[j].Id));
                }
        }

        internal static bool SharesConnection(Element element,Element other)
        {
            var manager=GetConnectorManager(element);
            // True when any connector of element is connected to an End connector owned by other;
            // an element without a connector manager never shares.
            return manager!=null&&manager.Connectors.Cast<Connector>().Any(c=>c.AllRefs.Cast<Connector>().Any(r=>r.Owner.Id==other.Id&&r.ConnectorType==ConnectorType.End&&c.IsConnectedTo(r)));
        }
        /// <summary>
        /// MEP curves expose connectors directly, family instances through their MEP model; other
        /// elements yield null.
        /// </summary>
        internal static ConnectorManager? GetConnectorManager(Element element)=>element is MEPCurve curve?curve.ConnectorManager:(element as FamilyInstance)?.MEPModel?.ConnectorManager;
    }
}
