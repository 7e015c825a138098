// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A value held by an element: a double (internal units), an integer, a string or an id.</summary>
    public class Parameter
    {
        private object _value;

        public Parameter(string name, object value, StorageType storageType = StorageType.None)
        {
            Definition = new Definition(name);
            StorageType = storageType != StorageType.None ? storageType : value switch
            {
                double or float => StorageType.Double,
                int or long or bool => StorageType.Integer,
                ElementId => StorageType.ElementId,
                _ => StorageType.String,
            };
            _value = value is bool b ? (b ? 1 : 0) : value;
            HasValue = value != null;
        }

        public Parameter(BuiltInParameter parameterId, object value, StorageType storageType = StorageType.None)
            : this(parameterId.ToString(), value, storageType) { BuiltIn = parameterId; }

        public Element Element { get; internal set; }
        public Definition Definition { get; }
        public BuiltInParameter BuiltIn { get; } = BuiltInParameter.INVALID;
        public Guid GUID { get; set; }
        public bool IsShared => GUID != Guid.Empty;
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool HasValue { get; private set; }

        public double AsDouble() => _value is IConvertible c && StorageType is StorageType.Double or StorageType.Integer ? c.ToDouble(null) : 0;
        public int AsInteger() => _value is IConvertible c && StorageType is StorageType.Integer or StorageType.Double ? c.ToInt32(null) : 0;
        public string AsString() => StorageType == StorageType.String ? _value as string : null;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// A double is returned as its raw internal-unit number in invariant culture, whereas
        /// Revit's AsValueString formats it in the document's display units.
        /// </summary>
        public string AsValueString() => _value switch { null => null, double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture), ElementId id => Element?.Document?.GetElement(id)?.Name ?? id.ToString(), _ => _value.ToString() };

        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        private bool Store(StorageType kind, object value)
        {
            if (IsReadOnly) throw new Exceptions.InvalidOperationException("The parameter is read-only.");
            if (kind != StorageType && !(kind == StorageType.Integer && StorageType == StorageType.Double)) return false;
            _value = StorageType == StorageType.Double ? Convert.ToDouble(value) : value;
            HasValue = true;
            return true;
        }

        /// <summary>Stand-in only: a detached copy holding the same value.</summary>
        internal Parameter Copy() => (Parameter)MemberwiseClone();
        public ForgeTypeId UnitTypeId { get; set; } = new ForgeTypeId("");
        public ForgeTypeId GetUnitTypeId() => UnitTypeId;
    }
}
