// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FloorType : HostObjAttributes
    {
        public bool IsFoundationSlab { get; set; }

        protected override void CopyTypeData(ElementType copy) { base.CopyTypeData(copy); ((FloorType)copy).IsFoundationSlab = IsFoundationSlab; }
    }
}
