// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A parameter of a family: its values per family type live in FamilyType.</summary>
    public class FamilyParameter
    {
        internal FamilyParameter(Definition definition, ForgeTypeId spec, bool isInstance, ForgeTypeId group)
        {
            Definition = definition; Spec = spec; IsInstance = isInstance; Group = group;
            StorageType = spec == SpecTypeId.Reference.Material ? StorageType.ElementId
                : spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo ? StorageType.Integer
                : spec == SpecTypeId.String.Text ? StorageType.String : StorageType.Double;
        }

        public Definition Definition { get; }
        public ForgeTypeId Spec { get; }
        public ForgeTypeId Group { get; }
        public bool IsInstance { get; }
        public bool IsShared => Definition is ExternalDefinition;
        public Guid GUID => (Definition as ExternalDefinition)?.GUID ?? Guid.Empty;
        public StorageType StorageType { get; }
        public string Formula { get; internal set; }
        public BuiltInParameter BuiltIn { get; internal set; } = BuiltInParameter.INVALID;
        /// <summary>Element parameters driven by this one.</summary>
        public List<Parameter> AssociatedParameters { get; } = new();
        public FamilyParameter(BuiltInParameter builtIn) { BuiltIn = builtIn; }
        public List<Parameter> Associated { get; } = new();
    }
}
