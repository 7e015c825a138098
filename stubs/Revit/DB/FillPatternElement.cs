// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FillPatternElement : Element
    {
        private FillPattern _patron;
        public FillPattern GetFillPattern() => _patron;
        public static FillPatternElement Create(Document document, FillPattern fillPattern) => document.Add(new FillPatternElement { Name = fillPattern.Name, _patron = fillPattern });
        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name)
            => document.Elements.OfType<FillPatternElement>().FirstOrDefault(f => f.Name == name && f._patron?.Target == target);
        public FillPattern Pattern { get => _patron; set => _patron = value; }
        public FillPattern Patron { get; set; }
    }
}
