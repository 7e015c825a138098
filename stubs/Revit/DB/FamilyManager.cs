// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>The parameters and types of a family document; values are set on the current type.</summary>
    public class FamilyManager
    {
        private readonly List<FamilyParameter> _parameters = new();
        private readonly FamilyTypeSet _types = new();
        private FamilyType _current;

        internal FamilyManager(Document document) { Document = document; }

        public Document Document { get; }
        public IList<FamilyParameter> Parameters => _parameters;
        public FamilyTypeSet Types { get { var s = new FamilyTypeSet(); s.AddRange(_types); return s; } }

        public FamilyType CurrentType
        {
            get => _current;
            set { if (!_types.Contains(value)) throw new Exceptions.ArgumentException("The type is not in this family."); _current = value; }
        }

        public FamilyType NewType(string typeName)
        {
            if (_types.Any(t => t.Name == typeName)) throw new Exceptions.ArgumentException("A type with this name already exists.");
            var t = new FamilyType(typeName);
            if (_current != null) foreach (var kv in _current.Values) t.Values[kv.Key] = kv.Value;
            _types.Add(t);
            return _current = t;
        }

        public void RenameCurrentType(string typeName) => Current().Name = typeName;

        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            if (_parameters.Any(p => p.Definition.Name == parameterName)) throw new Exceptions.ArgumentException("A parameter with this name already exists.");
            var p = new FamilyParameter(new Definition(parameterName), specTypeId, isInstance, groupTypeId);
            _parameters.Add(p);
            return p;
        }

        public FamilyParameter AddParameter(ExternalDefinition familyDefinition, ForgeTypeId groupTypeId, bool isInstance)
        {
            // No duplicate-name check here, unlike the first overload and Revit.
            var p = new FamilyParameter(familyDefinition, familyDefinition.Spec, isInstance, groupTypeId);
            _parameters.Add(p);
            return p;
        }

        public FamilyParameter get_Parameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);
        public FamilyParameter get_Parameter(BuiltInParameter parameterId) => _parameters.FirstOrDefault(p => p.BuiltIn == parameterId);

        /// <summary>
        /// Stores any value type whatever the parameter's StorageType, where Revit throws on a
        /// mismatch.
        /// </summary>
        public void Set(FamilyParameter familyParameter, double value) => Store(familyParameter, value);
        public void Set(FamilyParameter familyParameter, int value) => Store(familyParameter, value);
        public void Set(FamilyParameter familyParameter, string value) => Store(familyParameter, value);
        public void Set(FamilyParameter familyParameter, ElementId value) => Store(familyParameter, value);

        /// <summary>
        /// Stored as text only, where Revit validates the formula and computes values from it.
        /// </summary>
        public void SetFormula(FamilyParameter familyParameter, string formula) => familyParameter.Formula = formula;

        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
        {
            if (elementParameter == null) throw new Exceptions.ArgumentNullException("elementParameter");
            // A null familyParameter does nothing here, while in Revit it removes the element
            // parameter's association.
            familyParameter?.AssociatedParameters.Add(elementParameter);
        }

        private FamilyType Current()
        {
            if (_current == null) NewType(Document.Title);
            return _current;
        }

        private void Store(FamilyParameter p, object value)
        {
            Current().Values[p] = value;
            foreach (var ep in p.AssociatedParameters)
            {
                if (value is double d) ep.Set(d); else if (value is int i) ep.Set(i); else if (value is string s) ep.Set(s); else if (value is ElementId id) ep.Set(id);
            }
        }
    }
}
