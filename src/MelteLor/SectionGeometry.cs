/*
 * Builds the 2D reinforcement sketch of a column or wall section and maps section coordinates into
 * model space. Columns get a concrete outline, bars from the longitudinal layout solver and one
 * closed stirrup over the convex hull of those bars. The stirrup is only added after sampling its
 * edges against the outline. Walls get face and boundary-element bars, and their planned tie loops
 * and cross ties are snapped onto those bars by nearest-bar matching. SectionFrame turns sketch
 * points into 3D points on a plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>Builds the controlled-reinforcement view of a structural element.</summary>
    public static class SectionSketchFactory
    {
        public static SectionSketch ForColumn(ColumnGeometry geometry, RebarDefinition definition, double cover, Element column=null)
        {
            if(geometry==null) throw new ArgumentNullException("geometry");
            if(definition==null) throw new ArgumentNullException("definition");
            // A supplied element must yield its real outline; without an element, a rectangle from
            // the geometry is used.
            IReadOnlyList<SectionPoint> outline=column==null?null:ColumnSectionOutline.TryRead(column,geometry,out _);
            if(column!=null&&outline==null) throw new InvalidOperationException("não foi possível ler o contorno real do Pilar.");
            var corners=outline!=null?outline.ToList():Rectangle(geometry);
            var sketch=new SectionSketch(corners,cover);
            // Shoelace sum: twice the signed outline area, positive when the corners run
            // counterclockwise.
            double area=0; for(int i=0;i<corners.Count;i++) area+=corners[i].U*corners[(i+1)%corners.Count].V-corners[(i+1)%corners.Count].U*corners[i].V;
            // Bars are placed only when the outline area matches Width×Depth, so other shapes get
            // an empty sketch. The tolerance is 0.1 cm times the longer side. For a 1 ft by 2 ft
            // column, that allows about 0.0066 ft² of difference on an area of 2 ft².
            if(Math.Abs(Math.Abs(area)/2-geometry.Width*geometry.Depth)>Units.CmToFeet(0.1)*Math.Max(geometry.Width,geometry.Depth)) return sketch;
            // The stirrup bar diameter goes to the solver as the bend diameter; with no stirrup
            // bar type it is zero.
            double bendDiameter=definition.Stirrups.BarType?.BarModelDiameter??0;
            var placements=RebarGenerationService.SolveLongitudinalLayout(geometry,definition.Longitudinal,bendDiameter,cover);
            foreach(var bar in placements) sketch.AddBar(bar.U,bar.V,bar.BarType,bar.Role==BarRole.Corner?SketchBarRole.Corner:SketchBarRole.Face);
            AddPerimeterTie(sketch,definition.Stirrups.BarType,definition.Stirrups.HookType);
            return sketch;
        }

        /// <summary>
        /// Corners run counterclockwise around the section centre, starting at (−hw, −hd).
        /// </summary>
        static List<SectionPoint> Rectangle(ColumnGeometry c)
        {
            double hw=c.Width/2,hd=c.Depth/2;
            return new List<SectionPoint>{new SectionPoint(-hw,-hd),new SectionPoint(hw,-hd),new SectionPoint(hw,hd),new SectionPoint(-hw,hd)};
        }

        public static SectionFrame FrameFor(ColumnGeometry geometry,double elevation)
        {
            // Section coordinate (0,0) at the given elevation, with the element's local X and Y as
            // the section axes.
            return new SectionFrame(geometry.PointAt(0,0,elevation),geometry.LocalSystem.BasisX,geometry.LocalSystem.BasisY);
        }

        /// <summary>External closed stirrup in section plane. Its vertices are the actual constructive corner bars.</summary>
        public static SketchTie AddPerimeterTie(SectionSketch sketch,RebarBarType barType,RebarHookType hookType)
        {
            string problem;
            var hull=Validate(sketch,out problem);
            // Any failure in Validate means no stirrup is added and null is returned;
            // PerimeterTieProblem gives the reason.
            if(hull==null) return null;
            return sketch.AddTie(hull.Select(b=>b.Id),SketchTieKind.Closed,barType,hookType,"Estribo externo Pilar");
        }

        /// <summary>
        /// Runs the same check as AddPerimeterTie without changing the sketch, and returns null
        /// when a stirrup would be accepted.
        /// </summary>
        public static string PerimeterTieProblem(SectionSketch sketch)
        {
            string problem;
            Validate(sketch,out problem);
            return problem;
        }

        static IReadOnlyList<SketchBar> Validate(SectionSketch sketch,out string problem)
        {
            if(sketch.Bars.Count<3) { problem="Não há barras suficientes para compor o estribo."; return null; }
            // Collinear bars give a hull of fewer than three vertices, which is caught next.
            var hull=ConvexHull(sketch.Bars);
            if(hull.Count<3) { problem="O conjunto de barras não define uma área poligonal útil."; return null; }
            for(int i=0;i<hull.Count;i++)
            {
                var a=hull[i].Position; var b=hull[(i+1)%hull.Count].Position;
                // Points are sampled about every 0.2 cm along each edge, with at least two
                // segments. For example, a 30 cm edge gives 150 segments and 151 tested points,
                // endpoints included.
                int samples=Math.Max(2,(int)Math.Ceiling(a.DistanceTo(b)/Units.CmToFeet(0.2)));
                for(int s=0;s<=samples;s++)
                {
                    double t=(double)s/samples;
                    if(!sketch.Contains(new SectionPoint(a.U+(b.U-a.U)*t,a.V+(b.V-a.V)*t)))
                    {
                        problem="O estribo externo extrapola o contorno do Pilar.";
                        return null;
                    }
                }
            }
            problem=null;
            return hull;
        }
        public static IReadOnlyList<SketchBar> ConvexHull(IReadOnlyList<SketchBar> bars)
        {
            // Monotone chain: bars sorted by horizontal position, with vertical position breaking
            // ties.
            var s=bars.OrderBy(b=>b.HorizontalPosition).ThenBy(b=>b.VerticalPosition).ToList();
            // Fewer than three bars come back sorted but unfiltered.
            if(s.Count<3) return s;
            var lower=new List<SketchBar>();
            foreach(var p in s)
            {
                while(lower.Count>=2&&Cross(lower[lower.Count-2],lower[lower.Count-1],p)<=0) lower.RemoveAt(lower.Count-1);
                lower.Add(p);
            }
            var upper=new List<SketchBar>();
            for(int i=s.Count-1;i>=0;i--)
            {
                var p=s[i];
                while(upper.Count>=2&&Cross(upper[upper.Count-2],upper[upper.Count-1],p)<=0) upper.RemoveAt(upper.Count-1);
                upper.Add(p);
            }
            // The last point of each chain is the first point of the other, so it is removed
            // before joining. The result is counterclockwise with no repeated vertex.
            lower.RemoveAt(lower.Count-1); upper.RemoveAt(upper.Count-1);
            lower.AddRange(upper);
            return lower;
        }
        /// <summary>
        /// Z component of (a−o)×(b−o); positive when o→a→b turns left.
        /// </summary>
        static double Cross(SketchBar o,SketchBar a,SketchBar b)
        {
            return (a.HorizontalPosition-o.HorizontalPosition)*(b.VerticalPosition-o.VerticalPosition)-(a.VerticalPosition-o.VerticalPosition)*(b.HorizontalPosition-o.HorizontalPosition);
        }
        public static SectionSketch ForPlaca(PlacaGeometry placa,PlacaRebarDefinition definition,PlacaLayout layout)
        {
            // A cover override in the options replaces the wall's own cover.
            var sketch=new SectionSketch(placa.Outline.Select(p=>new SectionPoint(p.X,p.Y)).ToList(),definition.Options.CoverOverride??placa.Cover);

            // Campo Faces: todas as barras verticais que não pertencem ao boundary
            // element.
            foreach(var face in layout.VerticalBars.Where(v=>!v.InBoundaryElement))
            {
                // The loop still runs when vertical bars are disabled, but then it adds nothing.
                if(definition.Vertical.Enabled) sketch.AddBar(face.Position.X,face.Position.Y,definition.Vertical.BarType,SketchBarRole.Face);
            }

            foreach(var be in layout.BoundaryElements)
            {
                var definitionBe=definition.For(be.NodeIndex);
                foreach(var p in be.BarPositions)
                {
                    // A bar within 0.1 cm of an existing bar is skipped. Face bars are added
                    // first, so a shared position keeps the face bar and its Face role, and the
                    // first boundary element wins over a later one.
                    if(sketch.Bars.Any(b=>b.Position.DistanceTo(new SectionPoint(p.X,p.Y))<Units.CmToFeet(0.1))) continue;
                    // ScheduleKey tags the bar with its boundary element's node index.
                    sketch.AddBar(p.X,p.Y,definitionBe.LongitudinalBarType,SketchBarRole.Boundary).ScheduleKey=be.NodeIndex;
                }
            }
            AddPlacaTies(sketch,definition,layout);
            return sketch;
        }

        static void AddPlacaTies(SectionSketch sketch,PlacaRebarDefinition definition,PlacaLayout layout)
        {
            // Loop corners snap to a bar only within 5 cm.
            double tolerance=Units.CmToFeet(5);
            if(definition.Horizontal.Enabled&&definition.Horizontal.BarType!=null&&layout.HorizontalElevations.Count>0
                &&layout.OffsetLoopHorizontal.Count>=3)
            {
                var corners=ResolveLoop(layout.OffsetLoopHorizontal,sketch,tolerance);
                if(corners!=null&&corners.Count>=3)
                    sketch.AddTie(corners,SketchTieKind.Closed,definition.Horizontal.BarType,
                                  definition.HorizontalHookType,"Estribo Horizontal");
            }

            foreach(var be in layout.BoundaryElements)
            {
                var definitionBe=definition.For(be.NodeIndex);
                if(definitionBe==null||!definitionBe.Enabled||definitionBe.TieBarType==null) continue;
                if(be.TieRuns.Count==0) continue;

                int ladder=0;
                foreach(var loop in be.TieLoops)
                {
                    var corners=ResolveLoop(loop.Corners,sketch,tolerance);
                    if(corners==null||corners.Count<3) continue;
                    // Loops are numbered only when there is more than one. The counter advances
                    // only for loops that resolved, so numbering has no gaps: node index 0 with
                    // two loops gives "NL1 1" and "NL1 2".
                    string label="Tie Retangular NL"+(be.NodeIndex+1)
                        +(be.TieLoops.Count>1?" "+(++ladder):"");
                    sketch.AddTie(corners,SketchTieKind.Closed,definitionBe.TieBarType,
                                  definitionBe.TieHookType,label).ScheduleKey=be.NodeIndex;
                }
                foreach(var cross in be.CrossTies)
                {
                    var pair=ResolveLoop(new[]{cross.Start,cross.End},sketch,tolerance);
                    // Both ends snapping to the same bar collapse to one id, and that cross tie is
                    // skipped.
                    if(pair==null||pair.Count!=2) continue;
                    var added=AddCrossTie(sketch,pair[0],pair[1],
                        definitionBe.EffectiveCrossTieBarType??definitionBe.TieBarType,
                        definitionBe.EffectiveCrossTieHookType??definitionBe.TieHookType);
                    // Replaces the default label set by AddCrossTie.
                    if(added!=null) { added.ScheduleKey=be.NodeIndex; added.Label="Ponte inclinada NL"+(be.NodeIndex+1); }
                }
            }
        }

        /// <summary>Grampo do conector: liga duas barras. Null quando as barras
        /// coincidem ou quando falta uma delas.</summary>
        public static SketchTie AddCrossTie(SectionSketch sketch,int firstBarId,int secondBarId,
                                           RebarBarType barType,RebarHookType hookType)
        {
            if(firstBarId==secondBarId) return null;
            if(sketch.FindBar(firstBarId)==null||sketch.FindBar(secondBarId)==null) return null;
            return sketch.AddTie(new[]{firstBarId,secondBarId},SketchTieKind.Open,barType,hookType,
                "Grampo do conector");
        }

        /// <summary>
        /// Maps each point to the id of its nearest bar. If any point has no bar within tolerance,
        /// the whole loop is rejected.
        /// </summary>
        static List<int> ResolveLoop(IEnumerable<XYZ> points,SectionSketch sketch,double tolerance)
        {
            var ids=new List<int>();
            foreach(var point in points)
            {
                var target=new SectionPoint(point.X,point.Y);
                var bar=sketch.Bars.OrderBy(b=>b.Position.DistanceTo(target)).FirstOrDefault();
                if(bar==null||bar.Position.DistanceTo(target)>tolerance) return null;
                // Consecutive points on the same bar count once.
                if(ids.Count==0||ids[ids.Count-1]!=bar.Id) ids.Add(bar.Id);
            }
            // A loop given explicitly closed, such as points snapping to 1,2,3,1, becomes [1,2,3].
            if(ids.Count>1&&ids[0]==ids[ids.Count-1]) ids.RemoveAt(ids.Count-1);
            // Any other repeated bar makes the loop invalid. An empty input gives an empty list,
            // which callers reject by its count.
            return ids.Distinct().Count()==ids.Count?ids:null;
        }
    }

    public sealed class SectionFrame
    {
        public SectionFrame(XYZ origin,XYZ u,XYZ v)
        {
            Origin=origin??throw new ArgumentNullException("origin");
            // Axes are normalized, so section coordinates are distances along them.
            U=(u??throw new ArgumentNullException("u")).Normalize();
            V=(v??throw new ArgumentNullException("v")).Normalize();
        }
        public XYZ Origin { get; }
        public XYZ U { get; }
        public XYZ V { get; }
        /// <summary>
        /// Recomputed on each call from U×V, so it follows the right-hand rule from U to V.
        /// </summary>
        public XYZ Normal { get { return U.CrossProduct(V).Normalize(); } }
        public XYZ Point(SectionPoint p) { return Origin+U*p.U+V*p.V; }
        /// <summary>
        /// Moves the plane along its normal by a signed distance and keeps the same axes.
        /// </summary>
        public SectionFrame AtOffset(double distance) { return new SectionFrame(Origin+Normal*distance,U,V); }
    }
}
