// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>The MEP model of a panel.</summary>
    public class ElectricalEquipment : MEPModel
    {
        public ElementId DistributionSystem { get; set; } = ElementId.InvalidElementId;
    }
}
