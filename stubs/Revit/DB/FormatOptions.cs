// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FormatOptions
    {
        public FormatOptions() { }
        public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }
        public ForgeTypeId UnitTypeId { get; }
        public double Accuracy { get; set; } = 0.01;
        /// <summary>Stand-in only: internal units (ft, ft², ft³) to the display unit.</summary>
        internal double Convert(double v) => UnitTypeId == null ? v : UnitUtils.ConvertFromInternalUnits(v, UnitTypeId);
        public bool UsePlusPrefix { get; set; }
        public bool SuppressTrailingZeros { get; set; }
        public bool CanUsePlusPrefix() => true;
    }
}
