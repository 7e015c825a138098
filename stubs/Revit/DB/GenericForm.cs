// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A family form: solid or void, built from its sketch or a solid.</summary>
    public class GenericForm : Element
    {
        public bool IsSolid { get; internal set; } = true;
        public bool Visible { get; set; } = true;
        public SketchPlane SketchPlane { get; internal set; }
    }
}
