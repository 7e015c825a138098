// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ProjectLocation : Element
    {
        public ProjectPosition Position { get; set; } = new ProjectPosition();
        public ProjectPosition GetProjectPosition(XYZ point) => Position;
    }
}
