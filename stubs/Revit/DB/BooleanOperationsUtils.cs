// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class BooleanOperationsUtils
    {
        /// <summary>Solid booleans are the geometry kernel's work, outside every job the stand-in runs.</summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
            => throw new NotSupportedException("Solid booleans need the host's geometry kernel.");
    }
}
