// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        public string MaterialClass { get; set; } = "";
        public string MaterialCategory { get; set; } = "";
        public Color Color { get; set; }
        public int Shininess { get; set; }

        public static ElementId Create(Document document, string name)
        {
            var m = document.Add(new Material());
            m.Name = name;
            return m.Id;
        }
    }
}
