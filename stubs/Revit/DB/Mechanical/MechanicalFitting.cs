// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>The MEP model of a duct or pipe fitting.</summary>
    public class MechanicalFitting : MEPModel
    {
        public PartType PartType { get; set; } = PartType.Normal;
    }
}
