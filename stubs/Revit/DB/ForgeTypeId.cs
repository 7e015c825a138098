// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Names a unit or spec; a unit also holds how many internal units one of it makes.</summary>
    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId, double internalPerUnit = 1.0) { TypeId = typeId; InternalPerUnit = internalPerUnit; }

        public string TypeId { get; }
        public double InternalPerUnit { get; }

        public override bool Equals(object obj) => obj is ForgeTypeId o && o.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
            public ForgeTypeId(string typeId) { TypeId = typeId; }
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }
}
