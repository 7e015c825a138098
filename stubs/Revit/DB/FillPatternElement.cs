// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FillPatternElement : Element
    {
        public FillPattern Patron { get; set; }
        public FillPattern GetFillPattern() => Patron;
        public static FillPatternElement GetFillPatternElementByName(Document doc, FillPatternTarget target, string name)
            => doc.Elements.OfType<FillPatternElement>().FirstOrDefault(p => p.Name == name && p.Patron?.Target == target);
        public static FillPatternElement Create(Document document, FillPattern fillPattern) => document.Add(new FillPatternElement { Name = fillPattern.Name, Patron = fillPattern });
    }
}
