// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Grid : Element
    {
        public Curve Curve { get; set; }
        public bool IsCurved => Curve is not Line;
        public static Grid Create(Document document, Line line) => document.Add(new Grid { Curve = line, Category = new Category(BuiltInCategory.OST_Grids) });
    }
}
