// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class DatumPlane : Element
    {
        public IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view)
            => this is Grid g ? g.GetCurvesInView(extentMode, view) : new List<Curve>();
        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view)
            => this is Grid g ? g.IsBubbleVisibleInView(datumEnd, view) : this is Level l && l.IsBubbleVisibleInView(datumEnd, view);
    }
}
