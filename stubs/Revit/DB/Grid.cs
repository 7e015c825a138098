// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Grid : Element
    {
        public Curve Curve { get; private set; }

        public static Grid Create(Document document, Line line)
            => document.Add(new Grid { Curve = line, Category = Category.GetCategory(document, BuiltInCategory.OST_Grids) });
    }
}
