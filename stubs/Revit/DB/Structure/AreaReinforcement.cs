// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>An area reinforcement system: its boundary, major direction and layer parameters.</summary>
    public class AreaReinforcement : Element
    {
        public IList<Curve> Boundary { get; set; } = new List<Curve>();
        public XYZ MajorDirection { get; set; } = XYZ.BasisX;
        public List<ElementId> RebarInSystemIds { get; } = new();

        /// <summary>
        /// Creates the system on a valid host with the bar type on every layer; each layer's
        /// on/off, bar type and spacing are parameters to set afterwards.
        /// </summary>
        public static AreaReinforcement Create(Document document, Element hostElement, IList<Curve> curveArray, XYZ majorDirection,
            ElementId areaReinforcementTypeId, ElementId rebarBarTypeId, ElementId rebarHookTypeId)
        {
            if (!RebarHostData.IsValidHost(hostElement)) throw new Exceptions.ArgumentException("The element cannot host rebar.");
            if (curveArray.Count < 3) throw new Exceptions.ArgumentException("The boundary must be closed.");
            var ar = document.Add(new AreaReinforcement { TypeId = areaReinforcementTypeId, HostId = hostElement.Id, Boundary = curveArray.ToList(), MajorDirection = majorDirection });
            foreach (var (activa, tipo, separacion) in new[]
            {
                (BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_1),
                (BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_2),
                (BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_1),
                (BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_2),
            })
            {
                ar.AddParameter(activa, 1);
                ar.AddParameter(tipo, rebarBarTypeId);
                ar.AddParameter(separacion, 1.0);
            }
            ar.AddParameter(BuiltInParameter.NUMBER_PARTITION_PARAM, "");
            return ar;
        }

        public ElementId GetHostId() => HostId;
        public IList<ElementId> GetRebarInSystemIds() => RebarInSystemIds.ToList();
        public XYZ Direction { get => MajorDirection; set => MajorDirection = value; }
        public List<ElementId> CurveIds { get; } = new();
        public IList<ElementId> GetBoundaryCurveIds() => CurveIds.ToList();
    }
}
