// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A placed instance of a family type (its Symbol).</summary>
    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
    }
}
