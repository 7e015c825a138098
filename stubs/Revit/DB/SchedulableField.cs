// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class SchedulableField
    {
        private readonly string _name;
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId, string name)
        {
            FieldType = fieldType;
            ParameterId = parameterId;
            _name = name;
        }

        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public string GetName(Document document) => _name;
    }
}
