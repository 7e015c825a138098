// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class DimensionType : ElementType
    {
        public DimensionStyleType StyleType { get; set; } = DimensionStyleType.Linear;
        private FormatOptions _formato = new FormatOptions();
        public FormatOptions GetUnitsFormatOptions() => _formato;
        public void SetUnitsFormatOptions(FormatOptions formatOptions) => _formato = formatOptions;
    }
}
