// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Shared coordinates: one position (offsets in feet, angle in radians) for the internal origin.</summary>
    public class ProjectLocation : Element
    {
        /// <summary>Stand-in only: the position of the internal origin in shared coordinates.</summary>
        public ProjectPosition Posicion { get; set; } = new ProjectPosition(0, 0, 0, 0);

        public ProjectPosition GetProjectPosition(XYZ point) => Posicion;
        public ProjectPosition Position { get => Posicion; set => Posicion = value; }
    }
}
