// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// In this stub, flipFacing only negates FacingOrientation, leaving the location,
    /// HandOrientation and geometry unchanged, whereas Revit mirrors the instance itself.
    /// </summary>
    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        public GeometryElement OriginalGeometry { get; set; }

        public Transform GetTransform() => Transform;
        public GeometryElement GetOriginalGeometry(Options options) => OriginalGeometry ?? get_Geometry(options);
        public Element SuperComponent { get; set; }
        public Element Host { get; set; }
        public ElementId StructuralMaterialId { get; set; } = ElementId.InvalidElementId;
        public Structure.StructuralMaterialType StructuralMaterialType { get; set; }
        public MEPModel MEPModel { get; set; }
        public Structure.StructuralType StructuralType { get; set; }
        public XYZ FacingOrientation { get; set; } = XYZ.BasisY;
        public XYZ HandOrientation { get; set; } = XYZ.BasisX;
        public bool CanFlipFacing { get; set; } = true;
        public bool flipFacing() { FacingOrientation = FacingOrientation.Negate(); return true; }
        public Architecture.Room Room => Location is LocationPoint lp ? Document?.GetRoomAtPoint(lp.Point) : null;
        public Architecture.Room get_Room(Phase phase) => Location is LocationPoint lp ? Document?.GetRoomAtPoint(lp.Point, phase) : null;
    }
}
