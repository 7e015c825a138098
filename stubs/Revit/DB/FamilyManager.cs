// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FamilyManager
    {
        private readonly Dictionary<BuiltInParameter, FamilyParameter> _parameters = new();
        public FamilyType CurrentType { get; private set; }
        public FamilyType NewType(string typeName) => CurrentType = new FamilyType(typeName);
        public FamilyParameter get_Parameter(BuiltInParameter parameterId) => _parameters.TryGetValue(parameterId, out var p) ? p : _parameters[parameterId] = new FamilyParameter(parameterId);
        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter) { if (elementParameter != null) familyParameter.Associated.Add(elementParameter); }
    }
}
