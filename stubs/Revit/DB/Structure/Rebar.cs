// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// A set of bars: it holds the curves, hooks and host it was created with, and its layout
    /// (NumberOfBarPositions bars, Spacing apart along Normal).
    /// </summary>
    public class Rebar : Element
    {
        private readonly RebarHookOrientation[] _orientations = new RebarHookOrientation[2];

        public RebarStyle Style { get; set; }
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public ElementId ShapeId { get; set; } = ElementId.InvalidElementId;
        public ElementId[] HookTypeIds { get; } = { ElementId.InvalidElementId, ElementId.InvalidElementId };
        public XYZ Normal { get; set; } = XYZ.BasisZ;
        public IList<Curve> Curves { get; set; } = new List<Curve>();
        public int NumberOfBarPositions { get; set; } = 1;
        public double Spacing { get; set; }
        public bool BarsOnNormalSide { get; set; } = true;
        public Dictionary<ElementId, bool> UnobscuredIn { get; } = new();

        public RebarBarType BarType => Document?.GetElement(TypeId) as RebarBarType;

        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, RebarHookType startHook, RebarHookType endHook,
            Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient,
            bool useExistingShapeIfPossible, bool createNewShape)
        {
            if (barType == null || host == null || curves == null || curves.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Invalid rebar input.");
            var rebar = new Rebar { Style = style, TypeId = barType.Id, HostId = host.Id, Normal = norm.Normalize(), Curves = curves.ToList() };
            rebar.HookTypeIds[0] = startHook?.Id ?? ElementId.InvalidElementId;
            rebar.HookTypeIds[1] = endHook?.Id ?? ElementId.InvalidElementId;
            rebar._orientations[0] = startHookOrient;
            rebar._orientations[1] = endHookOrient;
            return doc.Add(rebar);
        }

        /// <summary>A shape-driven bar: the shape's loop laid from origin along xVec and yVec.</summary>
        public static Rebar CreateFromRebarShape(Document doc, RebarShape rebarShape, RebarBarType barType, Element host, XYZ origin, XYZ xVec, XYZ yVec)
        {
            XYZ p0 = origin, p1 = origin + xVec, p2 = origin + xVec + yVec, p3 = origin + yVec;
            var rebar = new Rebar
            {
                Style = rebarShape.RebarStyle, TypeId = barType.Id, HostId = host.Id, ShapeId = rebarShape.Id,
                Normal = xVec.CrossProduct(yVec).Normalize(),
                Curves = new List<Curve> { Line.CreateBound(p0, p1), Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p0) }
            };
            return doc.Add(rebar);
        }

        public ElementId GetHostId() => HostId;
        public ElementId GetShapeId() => ShapeId;
        public bool IsRebarShapeDriven() => true;
        public RebarShapeDrivenAccessor GetShapeDrivenAccessor() => new RebarShapeDrivenAccessor(this);
        public RebarConstraintsManager GetRebarConstraintsManager() => new RebarConstraintsManager(this);
        public RebarHookOrientation GetHookOrientation(int end) => _orientations[end];
        public void SetHookOrientation(int end, RebarHookOrientation orientation) => _orientations[end] = orientation;
        public void SetUnobscuredInView(View view, bool unobscured) => UnobscuredIn[view.Id] = unobscured;

        /// <summary>The curves of bar number barPositionIndex: the first bar moved along the normal.</summary>
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
            MultiplanarOption multiplanarOption, int barPositionIndex)
        {
            XYZ step = Normal * (Spacing * barPositionIndex * (BarsOnNormalSide ? 1 : -1));
            var move = Transform.CreateTranslation(step);
            return Curves.Select(c => c.CreateTransformed(move)).ToList();
        }

        public IList<Curve> GetTransformedCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
            MultiplanarOption multiplanarOption, int barPositionIndex) =>
            GetCenterlineCurves(adjustForSelfIntersection, suppressHooks, suppressBendRadius, multiplanarOption, barPositionIndex);
        public double TotalLength { get; set; }
        public int Quantity { get; set; } = 1;
        public ElementId GetHookTypeId(int end) => HookTypeIds[end];
        public bool DoesBarExistAtPosition(int barPosition) => barPosition >= 0 && barPosition < NumberOfBarPositions;
        public RebarLayoutRule LayoutRule { get; set; } = RebarLayoutRule.Single;
        public double MaxSpacing { get; set; }
    }
}
