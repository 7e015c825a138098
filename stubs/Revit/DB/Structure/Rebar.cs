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
        /// <summary>The count of bars in the set: the same number as NumberOfBarPositions.</summary>
        public int Quantity { get => NumberOfBarPositions; set => NumberOfBarPositions = value; }
        /// <summary>Free-form bars: each bar's own curves; empty for shape-driven bars.</summary>
        public IList<IList<Curve>> FreeFormBars { get; set; } = new List<IList<Curve>>();
        public double ArrayLength { get; internal set; }

        /// <summary>One free-form bar per list of curves; each list must run on without gaps.</summary>
        public static Rebar CreateFreeForm(Document doc, RebarBarType barType, Element host, IList<IList<Curve>> curves, out RebarFreeFormValidationResult error)
        {
            error = curves.All(l => l.Count > 0 && l.Zip(l.Skip(1), (a, b) => a.GetEndPoint(1).IsAlmostEqualTo(b.GetEndPoint(0))).All(x => x))
                ? RebarFreeFormValidationResult.Success : RebarFreeFormValidationResult.CurvesDoNotFormAContinuousLoop;
            if (error != RebarFreeFormValidationResult.Success) return null;
            var r = new Rebar { TypeId = barType.Id, HostId = host.Id, Curves = curves[0].ToList(), FreeFormBars = curves.ToList(), Quantity = curves.Count };
            doc.Add(r);
            r.AddParameter(BuiltInParameter.NUMBER_PARTITION_PARAM, "");
            return r;
        }
        public void SetHostId(Document doc, ElementId hostId) => HostId = hostId;

        /// <summary>The box of every bar of the set: the first bar's points moved along the normal over the array length.</summary>
        public BoundingBoxXYZ BarsBoundingBox()
        {
            var pts = (FreeFormBars.Count > 0 ? FreeFormBars.SelectMany(l => l) : Curves).SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            pts.AddRange(pts.Select(p => p + Normal * ArrayLength).ToList());
            if (pts.Count == 0) return null;
            return new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)) };
        }

        /// <summary>Stand-in: a copy of the bar moved by the transform (ElementTransformUtils.CopyElements).</summary>
        internal Rebar CopyTransformed(Transform t)
        {
            var r = new Rebar
            {
                Style = Style, TypeId = TypeId, HostId = HostId, Normal = t.OfVector(Normal), Curves = Curves.Select(c => c.CreateTransformed(t)).ToList(),
                FreeFormBars = FreeFormBars.Select(l => (IList<Curve>)l.Select(c => c.CreateTransformed(t)).ToList()).ToList(),
                Quantity = Quantity, Spacing = Spacing, ArrayLength = ArrayLength, Name = Name, Category = Category,
            };
            HookTypeIds.CopyTo(r.HookTypeIds, 0);
            _orientations.CopyTo(r._orientations, 0);
            foreach (var p in Parameters.Cast<Parameter>().Where(p => p.BuiltIn != BuiltInParameter.INVALID)) r.AddParameter(p.BuiltIn, p.StorageType == StorageType.String ? p.AsString() : p.StorageType == StorageType.Double ? p.AsDouble() : p.StorageType == StorageType.ElementId ? p.AsElementId() : (object)p.AsInteger());
            return r;
        }
        /// <summary>Stand-in only: the centerline of the first bar and the transform of each bar position.</summary>
        public List<Curve> Centerline { get; set; } = new();
        public List<Transform> Positions { get; set; } = new() { Transform.Identity };
        public bool DoesBarExistAtPosition(int barPosition) => barPosition >= 0 && barPosition < Positions.Count;
        public ElementId GetHookTypeId(int end) => HookTypeIds[end];
        public RebarLayoutRule LayoutRule { get; set; } = RebarLayoutRule.Single;
        public double MaxSpacing { get; set; }
    }
}
