// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>A bar (or set of bars) hosted by an element: the curves of its first bar and its layout.</summary>
    public class Rebar : Element
    {
        public RebarStyle Style { get; set; }
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public XYZ Normal { get; set; } = XYZ.BasisZ;
        public IList<Curve> Curves { get; set; } = new List<Curve>();
        /// <summary>Free-form bars: each bar's own curves; empty for shape-driven bars.</summary>
        public IList<IList<Curve>> FreeFormBars { get; set; } = new List<IList<Curve>>();
        public ElementId[] HookTypeIds { get; } = { ElementId.InvalidElementId, ElementId.InvalidElementId };
        private readonly RebarHookOrientation[] _orientations = { RebarHookOrientation.Left, RebarHookOrientation.Left };
        public int Quantity { get; internal set; } = 1;
        public int NumberOfBarPositions => Quantity;
        public double Spacing { get; internal set; }
        public double ArrayLength { get; internal set; }

        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, RebarHookType startHook, RebarHookType endHook,
            Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient,
            bool useExistingShapeIfPossible, bool createNewShape)
        {
            if (!RebarHostData.IsValidHost(host)) throw new Exceptions.ArgumentException("The element cannot host rebar.");
            var r = new Rebar { Style = style, TypeId = barType.Id, HostId = host.Id, Normal = norm, Curves = curves.ToList() };
            r.HookTypeIds[0] = startHook?.Id ?? ElementId.InvalidElementId;
            r.HookTypeIds[1] = endHook?.Id ?? ElementId.InvalidElementId;
            r._orientations[0] = startHookOrient;
            r._orientations[1] = endHookOrient;
            doc.Add(r);
            r.AddParameter(BuiltInParameter.NUMBER_PARTITION_PARAM, "");
            return r;
        }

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

        public RebarHookOrientation GetHookOrientation(int iEnd) => _orientations[iEnd];
        public void SetHookOrientation(int iEnd, RebarHookOrientation hookOrientation) => _orientations[iEnd] = hookOrientation;
        public bool IsRebarShapeDriven() => FreeFormBars.Count == 0;
        public RebarShapeDrivenAccessor GetShapeDrivenAccessor() => IsRebarShapeDriven() ? new RebarShapeDrivenAccessor(this) : throw new Exceptions.InvalidOperationException("The bar is free form.");
        public ElementId GetHostId() => HostId;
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
    }
}
