// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Grid : DatumPlane
    {
        public Curve Curve { get; set; }
        public bool IsCurved => Curve is not Line;
        public static Grid Create(Document document, Line line) => document.Add(new Grid { Curve = line, Category = new Category(BuiltInCategory.OST_Grids) });
        private readonly Dictionary<long, Curve> _enVista = new();
        private readonly HashSet<(long, DatumEnds)> _burbujas = new();
        /// <summary>
        /// Ignores the end and mode and only seeds the view's curve copy, where Revit switches that
        /// end's extent type.
        /// </summary>
        public void SetDatumExtentType(DatumEnds datumEnd, View view, DatumExtentType extentMode) { if (!_enVista.ContainsKey(view.Id.Value)) _enVista[view.Id.Value] = Curve; }
        public IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view) => new List<Curve> { _enVista.TryGetValue(view.Id.Value, out var c) ? c : Curve };
        public void SetCurveInView(DatumExtentType extentMode, View view, Curve curve) => _enVista[view.Id.Value] = curve;
        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view) => _burbujas.Contains((view.Id.Value, datumEnd));
        public void ShowBubbleInView(DatumEnds datumEnd, View view) => _burbujas.Add((view.Id.Value, datumEnd));
        public void HideBubbleInView(DatumEnds datumEnd, View view) => _burbujas.Remove((view.Id.Value, datumEnd));
    }
}
