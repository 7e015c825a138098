// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FloorType : HostObjAttributes
    {
        /// <summary>Stand-in only: the thickness the type's floors are built with.</summary>
        public double Grosor { get; set; }

        public override void SetCompoundStructure(CompoundStructure structure) { base.SetCompoundStructure(structure); Grosor = structure.GetWidth(); }
        public bool IsFoundationSlab { get; set; }
        protected override void CopyTypeData(ElementType copy) { base.CopyTypeData(copy); ((FloorType)copy).IsFoundationSlab = IsFoundationSlab; }
    }
}
