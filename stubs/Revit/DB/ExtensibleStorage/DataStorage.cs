// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>An element that only carries entities.</summary>
    public class DataStorage : Element
    {
        public static DataStorage Create(Document document) => document.Add(new DataStorage());
    }
}
